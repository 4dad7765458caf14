/*
 * Compares two release numbers of the current application and returns a boolean. For == and != it
 * compares the numbers as text; for the ordering operators it compares their release sequences.
 * The second number defaults to the current release in context, and an unrecognised operator
 * raises VariableFunctionArgumentException.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [ScriptAlias("CompareReleaseSequence")]
    [Description("compares the release number of the current application with a specified release number")]
    [Tag("releases")]
    public sealed class CompareReleaseSequenceVariableFunction : ScalarVariableFunction
    {
        [ScriptAlias("operator")]
        [Description("Valid operators are: ==, !=, &gt;, &lt;, &gt;=, &lt;=")]
        [VariableFunctionParameter(0)]
        public string ComparisonMode { get; set; }

        [ScriptAlias("releaseNum1")]
        [VariableFunctionParameter(1)]
        public string ReleaseNumber1 { get; set; }

        [ScriptAlias("releaseNum2")]
        [VariableFunctionParameter(2, Optional = true)]
        [Description("Defaults to the current release number in context when not specified.")]
        public string ReleaseNumber2 { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var executionContext = context as IBuildMasterContext;
            if (executionContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            var releaseNumber2 = AH.CoalesceString(this.ReleaseNumber2, DB.Releases_GetReleaseSlimById(executionContext.ReleaseId)?.Release_Number);

            //if just comparing release number strings then we don't need to lookup anything from the DB
            if (this.ComparisonMode == "==")
            {
                // Equality ignores case and needs no release rows, so numbers that don't exist as
                // releases can still compare equal.
                return string.Equals(this.ReleaseNumber1, releaseNumber2, StringComparison.OrdinalIgnoreCase);
            }
            if (this.ComparisonMode == "!=")
            {
                return !string.Equals(this.ReleaseNumber1, releaseNumber2, StringComparison.OrdinalIgnoreCase);
            }

            // A release number with no matching release gets sequence -1, so it sorts before every
            // real release instead of causing an error.
            var release2Seq = DB.Releases_GetReleaseSlim(executionContext.ApplicationId, releaseNumber2)?.Release_Sequence ?? -1;
            var release1Seq = DB.Releases_GetReleaseSlim(executionContext.ApplicationId, this.ReleaseNumber1)?.Release_Sequence ?? -1;

            //comparing release sequence #s
            switch (this.ComparisonMode)
            {
                // releaseNum2 is the left operand, so "<" asks whether release 2 comes before
                // release 1. With releaseNum1 at sequence 5 and the current release at 3, the
                // result is true.
                case "<":
                    return release2Seq < release1Seq;
                case ">":
                    return release2Seq > release1Seq;
                case "<=":
                    return release2Seq <= release1Seq;
                case ">=":
                    return release2Seq >= release1Seq;
                default:
                    // Operators must match exactly; anything else, including an empty or null
                    // operator, is rejected.
                    throw new VariableFunctionArgumentException("Invalid operator.");
            }
        }
    }
}
