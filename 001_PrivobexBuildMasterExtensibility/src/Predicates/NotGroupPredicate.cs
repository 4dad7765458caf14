using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests a group of predicates and requires that none of the predicates in the group
    /// are met.
    /// </summary>
    [Serializable]
    [DisplayName("Not Group")]
    [Description("A group of predicates that requires that none of the predicates in the group be met.")]
    public sealed class NotGroupPredicate : GroupPredicateBase
    {
        /// <summary>
        /// An empty group evaluates to true, since there is no member that is met.
        /// </summary>
        public override string ToString(bool recurse)
        {
            if (!recurse)
                return "None of the following conditions may be met: ";
            else
                return "None of the following conditions may be met: " + string.Join(", ", (object[])this.Predicates);
        }
        public override bool Evaluate(IActionExecutionContext context)
        {
            // Equivalent to "none are met"; evaluation stops at the first predicate that is true.
            return this.Predicates.All(p => !p.Evaluate(context));
        }
    }
}
