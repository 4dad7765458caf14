/*
 * Finds the build number that comes just before the context's current build in the same release,
 * ordered by build sequence. A non-BuildMaster context throws. An unknown application, release or
 * build, or a current build not found in the release, gives an empty string. When no earlier build
 * exists the result is null.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [Undisclosed]
    [LegacyAlias("LASTBLDNO")]
    [ScriptAlias("LastPackageNumber", Obsolete = true)]
    [ScriptAlias("LastBuildNumber")]
    public sealed class LastBuildNumberVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this variable function");

            // The query needs all three identifiers, so if any one is missing the function returns
            // an empty string without touching the database.
            if (bmContext.ApplicationId == null || string.IsNullOrEmpty(bmContext.ReleaseNumber) || string.IsNullOrEmpty(bmContext.BuildNumber))
                return string.Empty;

            var builds = DB.Builds_GetBuilds(bmContext.ApplicationId, bmContext.ReleaseNumber, null, null);
            var currentBuild = builds.FirstOrDefault(b => string.Equals(b.Build_Number, bmContext.BuildNumber, StringComparison.OrdinalIgnoreCase));
            if (currentBuild == null)
                return string.Empty;

            // Builds with a lower Build_Sequence are earlier, and the highest of those is the
            // immediate predecessor. For example, with sequences 3, 5 and 7 and a current build at
            // 7, this returns the build at 5.
            return builds.Where(b => b.Build_Sequence < currentBuild.Build_Sequence).OrderByDescending(b => b.Build_Sequence).FirstOrDefault()?.Build_Number;
        }
    }
}
