/*
 * Returns the furthest build number of the most recent deployed release that comes before the
 * context's release in sequence. It requires a BuildMaster context. An unknown application or
 * release, a missing current release record, or no earlier deployed release all give an empty
 * string.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [Undisclosed]
    [LegacyAlias("PREVBLDNO")]
    [ScriptAlias("PreviousBuildNumber")]
    [ScriptAlias("PreviousPackageNumber", Obsolete = true)]
    public sealed class PreviousBuildNumberVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this variable function");

            if (bmContext.ApplicationId == null || string.IsNullOrEmpty(bmContext.ReleaseNumber))
                return string.Empty;

            var currentRelease = DB.Releases_GetRelease(bmContext.ApplicationId, bmContext.ReleaseNumber).Releases_Extended.FirstOrDefault();
            if (currentRelease == null)
                return string.Empty;

            // Only releases with ReleaseStatus.Deployed are considered. For example, with deployed
            // sequences 1, 2 and 4 and a current release at 4, the release at 2 is chosen.
            var priorRelease = (from r in DB.Releases_GetReleases(bmContext.ApplicationId, ReleaseStatus.Deployed, null, null, null)
                                where r.Release_Sequence < currentRelease.Release_Sequence
                                orderby r.Release_Sequence descending
                                select r).FirstOrDefault();

            // A prior release that has no furthest build number also gives an empty string.
            return priorRelease?.Furthest_Build_Number ?? string.Empty;
        }
    }
}
