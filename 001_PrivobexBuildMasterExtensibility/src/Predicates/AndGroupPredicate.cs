/*
 * Combines child predicates with logical AND: Evaluate returns true only when every predicate in
 * Predicates evaluates to true, and ToString(bool) describes the group, optionally listing its
 * children.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Test a group of predicates and requires all predicates in the group
    /// to be met.
    /// </summary>
    [Serializable]
    [DisplayName("And Group")]
    [Description("A group of predicates that requires all predicates in the group to be met.")]
    public sealed class AndGroupPredicate : GroupPredicateBase
    {
        public override bool Evaluate(IActionExecutionContext context)
        {
            // All stops at the first child that returns false, so later predicates are not
            // evaluated; an empty group yields true.
            return this.Predicates.All(p => p.Evaluate(context));
        }
        public override string ToString(bool recurse)
        {
            if (!recurse)
                return "All of the following conditions must be met: ";
            else
                return "All of the following conditions must be met: " + string.Join(", ", (object[])this.Predicates);
        }
    }
}
