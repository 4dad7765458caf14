/*
 * Finds the furthest build number of the most recent deployed release before the current release.
 * The current release is looked up first to get its sequence. The application's deployed releases
 * are then filtered to lower sequences. A missing context value, missing release or missing
 * predecessor gives an empty string.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.Application;
using Privobex.BuildMaster.Web;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Builds
{
    [Undisclosed]
    [ScriptAlias("PreviousBuildNumber")]
    [ScriptAlias("PreviousPackageNumber", Obsolete = true)]
    [LegacyAlias("PREVBLDNO")]
    public sealed class PreviousBuildNumberVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of " + nameof(IGenericBuildMasterContext) + " is required for this variable function");

            if (bmContext.ApplicationId != null && !string.IsNullOrEmpty(bmContext.ReleaseNumber))
            {
                var currentRelease = DB.Releases_GetRelease(bmContext.ApplicationId, bmContext.ReleaseNumber).Releases_Extended.FirstOrDefault();
                if (currentRelease != null)
                {
                    // Only releases requested with ReleaseStatus.Deployed are considered. With the
                    // current release at sequence 5 and deployed releases at 2, 4 and 7, the one
                    // at 4 is chosen. A null furthest build number also becomes an empty string.
                    return DB.Releases_GetReleases(bmContext.ApplicationId, ReleaseStatus.Deployed, null, null, null)
                        .Where(r => r.Release_Sequence < currentRelease.Release_Sequence)
                        .OrderByDescending(r => r.Release_Sequence)
                        .FirstOrDefault()?.Furthest_Build_Number
                        ?? string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
