/*
 * Lists the artifact names of a build as a script vector, for the current build or for one chosen
 * by build number, release number and application name. Parameters left unset are filled from the
 * execution context in the same way as the artifact path function. When no application or build
 * can be resolved, the result is an empty list rather than null, so callers can always enumerate
 * it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Privobex.Documentation;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Builds
{
    [ScriptAlias("ArtifactsInBuild")]
    [Description("list of all the artifacts in the current or specified build")]
    [Tag("builds")]
    public sealed class ArtifactsInBuildVariableFunction : VectorVariableFunction
    {
        /// <summary>
        /// The number of the build. -- default: current build
        /// </summary>
        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("buildNumber")]
        public string BuildNumber { get; set; }
        /// <summary>
        /// The number of the build's parent release. -- default: current release
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("releaseNumber")]
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// The name of the build's application -- default: current application
        /// </summary>
        [VariableFunctionParameter(2, Optional = true)]
        [ScriptAlias("applicationName")]
        public string ApplicationName { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var c = context as IBuildMasterContext;
            if (c == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            // This is the fast path. With no parameter given, the artifacts are read directly by
            // the context's BuildId, which skips the number-to-row lookups. For example,
            // $ArtifactsInBuild() during build ID 42 lists build 42's artifact names.
            if (string.IsNullOrEmpty(BuildNumber) && string.IsNullOrEmpty(ReleaseNumber) && string.IsNullOrEmpty(this.ApplicationName))
            {
                // ToList runs the query now, during evaluation, rather than when the caller
                // enumerates the result.
                return DB.Artifacts_GetArtifactsForBuild(c.BuildId).Select(a => a.Artifact_Name).ToList();
            }

            // Once any parameter is set, the unset numbers are taken from the context's current
            // build and release rows.
            var buildNumber = AH.CoalesceString(BuildNumber, DB.Builds_GetBuildById(c.BuildId)?.Build_Number);
            var releaseNumber = AH.CoalesceString(ReleaseNumber, DB.Releases_GetReleaseSlimById(c.ReleaseId)?.Release_Number);

            int? applicationId = c.ApplicationId;
            if (!string.IsNullOrEmpty(this.ApplicationName)) applicationId = ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id;

            // Both an unknown application name and a context with no application end here with an
            // empty list.
            if (applicationId == null)
                return Enumerable.Empty<string>();

            var buildData = DB.Builds_GetBuild(applicationId ?? 0, AH.NullIf(releaseNumber, string.Empty), buildNumber);
            if (buildData == null)
                return Enumerable.Empty<string>();

            return DB.Artifacts_GetArtifactsForBuild(buildData.Build_Id).Select(a => a.Artifact_Name).ToList();
        }
    }
}
