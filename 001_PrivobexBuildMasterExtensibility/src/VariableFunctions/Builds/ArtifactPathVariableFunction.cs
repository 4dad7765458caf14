/*
 * Finds where a named artifact is stored on disk and returns that path as a script scalar. Each
 * optional parameter left unset is filled from the execution context: the build and release
 * numbers are read back from the context's build and release IDs, and the application comes from
 * the cache by name or from the context. These three values select one build row, and the artifact
 * is looked up under that build's ID. Any missing link returns null instead of raising an error.
 */
using System;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Builds
{
    [ScriptAlias("ArtifactPath")]
    [Description("gets the path within the internal disk store for the specified artifact")]
    [Note("This function should be avoided unless it's absolutely necessary to know the internal disk path; instead use Deploy-Artifact with DeployAsZipFile set to true, and then use that zip file.")]
    [Tag("builds")]
    public sealed class ArtifactPathVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// The name of the artifact to retrieve.
        /// </summary>
        [VariableFunctionParameter(0)]
        [DisplayName("artifactName")]
        public string ArtifactName { get; set; }
        /// <summary>
        /// The number of the build. -- default: current build
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("buildNumber")]
        public string BuildNumber { get; set; }
        /// <summary>
        /// The number of the build's parent release. -- default: current release
        /// </summary>
        [VariableFunctionParameter(2, Optional = true)]
        [ScriptAlias("releaseNumber")]
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// The name of the build's application -- default: current application
        /// </summary>
        [VariableFunctionParameter(3, Optional = true)]
        [ScriptAlias("applicationName")]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // The context must be a BuildMaster context because the fallback build, release and
            // application IDs are all read from it.
            var c = context as IBuildMasterContext;
            if (c == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            // An explicit BuildNumber wins. Otherwise the current build's number is looked up, and
            // the ?. gives null if that build row is not found.
            string buildNumber = AH.CoalesceString(BuildNumber, DB.Builds_GetBuildById(c.BuildId)?.Build_Number);
            string releaseNumber = AH.CoalesceString(ReleaseNumber, DB.Releases_GetReleaseSlimById(c.ReleaseId)?.Release_Number);
            int? applicationId = c.ApplicationId;
            // A named application replaces the context's application. An unknown name gives null,
            // which ends evaluation at the next check; it does not fall back to the context
            // application.
            if (!string.IsNullOrEmpty(this.ApplicationName)) applicationId = ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id;

            if (applicationId == null)
                return null;

            // applicationId is known to be non-null here, so the ?? 0 branch is never taken.
            var buildData = DB.Builds_GetBuild(applicationId ?? 0, AH.NullIf(releaseNumber, string.Empty), buildNumber);
            if (buildData == null)
                return null;

            // The artifact is searched under the resolved build's ID, not the context BuildId,
            // which is what lets the build, release and application parameters point at another
            // build.
            var a = Artifact.GetArtifact(buildData.Build_Id, ArtifactName);
            if (a == null)
                return null;
            return a.FullPath;
        }
    }
}
