/*
 * Returns the internal disk path of one named artifact in a build. Build and release numbers come
 * from the parameters or the context through AH.CoalesceString. The application comes from a
 * case-insensitive name match, or from the context when no name is given. The build is confirmed
 * with Builds_GetBuild before Artifact.GetArtifact supplies FullPath. Any lookup that finds
 * nothing returns null, while a non-BuildMaster context throws.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("ArtifactPath")]
    [Description("gets the path within the internal disk store for the specified artifact")]
    [Note("This function should be avoided unless it's absolutely necessary to know the internal disk path; instead use Deploy-Artifact with DeployAsZipFile set to true, and then use that zip file.")]
    [Tag("packages")]
    public sealed class ArtifactPathVariableFunction : ScalarVariableFunction
    {
        [DisplayName("artifactName")]
        [VariableFunctionParameter(0)]
        public string ArtifactName { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("buildNum")]
        [ScriptAlias("packageNum", Obsolete = true)]
        public string PackageNumber { get; set; }

        [VariableFunctionParameter(2, Optional = true)]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(3, Optional = true)]
        [ScriptAlias("appName")]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this variable function");

            var build = AH.CoalesceString(this.PackageNumber, bmContext.BuildNumber);
            var release = AH.CoalesceString(this.ReleaseNumber, bmContext.ReleaseNumber);
            var applicationId = bmContext.ApplicationId;
            // A supplied name that matches no application sets applicationId to null. That makes
            // the function return null below instead of using the context's application.
            if (!string.IsNullOrEmpty(this.ApplicationName))
            {
                applicationId = DB.Applications_GetApplications(null, null).FirstOrDefault(a => this.ApplicationName.Equals(a.Application_Name, StringComparison.OrdinalIgnoreCase))?.Application_Id;
            }

            if (applicationId == null)
                return null;

            // The build row serves only as an existence check. The artifact lookup below reuses
            // the same release and build strings rather than fields from this row.
            var bld = DB.Builds_GetBuild(applicationId.Value, release, build);
            if (bld == null)
                return null;

            // The artifact is found by name within the resolved application, release and build.
            // Null here means the build exists but holds no artifact with that name.
            var artifact = Artifact.GetArtifact(applicationId.Value, release, build, this.ArtifactName);
            if (artifact == null)
                return null;

            return artifact.FullPath;
        }
    }
}
