/*
 * Returns the number of the build just before the current build within the current release. Builds
 * are ordered by build sequence, not by the text of their numbers. The context must have an
 * application id, a release number and a build number. If any is missing, or the current build is
 * not found, an empty string is returned.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using System;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Builds
{
    [Undisclosed]
    [ScriptAlias("LastBuildNumber")]
    [ScriptAlias("LastPackageNumber", Obsolete = true)]
    [LegacyAlias("LASTBLDNO")]
    public sealed class LastBuildNumberVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of " + nameof(IGenericBuildMasterContext) + " is required for this variable function");

            if (bmContext.ApplicationId != null && !string.IsNullOrEmpty(bmContext.ReleaseNumber) && !string.IsNullOrEmpty(bmContext.BuildNumber))
            {
                var builds = DB.Builds_GetBuilds(bmContext.ApplicationId, bmContext.ReleaseNumber, null, null);
                var currentBuild = builds.FirstOrDefault(b => string.Equals(b.Build_Number, bmContext.BuildNumber, StringComparison.OrdinalIgnoreCase));
                if (currentBuild != null)
                {
                    // Takes the highest sequence below the current one. With sequences 1, 2 and 3
                    // and the current build at 3, the build at 2 is returned. If the current build
                    // has the lowest sequence, null comes back instead of an empty string.
                    return builds.Where(b => b.Build_Sequence < currentBuild.Build_Sequence).OrderByDescending(b => b.Build_Sequence).FirstOrDefault()?.Build_Number;
                }
            }

            return string.Empty;
        }
    }
}
