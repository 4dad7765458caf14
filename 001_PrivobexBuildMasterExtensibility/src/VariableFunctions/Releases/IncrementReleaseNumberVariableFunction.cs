/*
 * Computes the release number that would follow a given one under a release number scheme, for
 * scripts as $IncrementReleaseNumber. The scheme comes from the argument or, failing that, from
 * the application in context. It is validated and then passed, together with the last number, to
 * API.Releases.GetNextReleaseNumber.
 */
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Releases
{
    [ScriptAlias("IncrementReleaseNumber")]
    [Description("Returns the next release number that would be assigned.")]
    [Tag("releases")]
    public sealed class IncrementReleaseNumberVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0)]
        [ScriptAlias("lastReleaseNumber")]
        [Description("The release number to increment.")]
        public string LastReleaseNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("releaseNumberScheme")]
        [Description("MajorMinor, MajorMinorRevision, or DateBased. If not specified, uses the release number scheme of the current application.")]
        public string ReleaseNumberScheme { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var schemeName = this.ReleaseNumberScheme;
            // Only null triggers the fallback, so an empty string goes straight on to validation.
            // The context's ProjectId is used as the application id, and having no project or no
            // scheme name throws VariableFunctionArgumentException.
            if (schemeName == null)
            {
                schemeName = context.ProjectId != null ? IncrementReleaseNumberVariableFunction.GetReleaseNumberScheme(context.ProjectId.Value) : null;
                if (schemeName == null)
                    throw new VariableFunctionArgumentException("Could not determine scheme.");
            }

            // Validation runs before the number is computed, so an unknown scheme name never
            // reaches GetNextReleaseNumber.
            Data.Domains.ReleaseNumberSchemes.Validate(schemeName);

            return API.Releases.GetNextReleaseNumber(this.LastReleaseNumber, schemeName);
        }

        private static string GetReleaseNumberScheme(int applicationId) => ApplicationCache.GetApplication(applicationId)?.ReleaseNumber_Scheme_Name;
    }
}
