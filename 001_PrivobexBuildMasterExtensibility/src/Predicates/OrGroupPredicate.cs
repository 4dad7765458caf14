using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Test a group of predicates and requires at least one predicates in the group
    /// to be met.
    /// </summary>
    [Serializable]
    [DisplayName("Or Group")]
    [Description("A group of predicates that requires at least one predicate in the group to be met.")]
    public sealed class OrGroupPredicate : GroupPredicateBase
    {
        public override bool Evaluate(IActionExecutionContext context)
        {
            // An empty group evaluates to false. Evaluation stops at the first true predicate.
            return this.Predicates.Any(p => p.Evaluate(context));
        }
        public override string ToString(bool recurse)
        {
            if (!recurse)
                return "Any of the following conditions must be met: ";
            else
                return "Any of the following conditions must be met: " + string.Join(", ", (object[])this.Predicates);
        }
    }
}
