/*
 * Lists the names of the artifacts in a build. It resolves application, release and build the same
 * way ArtifactPath does: from the parameters or the context, with any application name matched
 * case-insensitively. A missing application or build gives an empty sequence rather than an error,
 * while a non-BuildMaster context throws.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("ArtifactsInBuild")]
    [ScriptAlias("ArtifactsInPackage", Obsolete = true)]
    [Description("list of all the artifacts in the current or specified build")]
    [Tag("packages")]
    public sealed class ArtifactsInPackageVariableFunction : VectorVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("buildNum")]
        [ScriptAlias("packageNum", Obsolete = true)]
        public string PackageNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(2, Optional = true)]
        [ScriptAlias("appName")]
        public string ApplicationName { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this variable function");

            var build = AH.CoalesceString(this.PackageNumber, bmContext.BuildNumber);
            var release = AH.CoalesceString(this.ReleaseNumber, bmContext.ReleaseNumber);
            var applicationId = bmContext.ApplicationId;
            if (!string.IsNullOrEmpty(this.ApplicationName))
            {
                applicationId = DB.Applications_GetApplications(null, null).FirstOrDefault(a => this.ApplicationName.Equals(a.Application_Name, StringComparison.OrdinalIgnoreCase))?.Application_Id;
            }

            // An application name that matches nothing also ends here, returning an empty list
            // instead of falling back to the context's application.
            if (applicationId == null)
                return Enumerable.Empty<string>();

            // Looking up the build first lets the artifact query use the row's own Application_Id,
            // Release_Number and Build_Number values.
            var bld = DB.Builds_GetBuild(applicationId.Value, release, build);
            if (bld == null)
                return Enumerable.Empty<string>();

            // ToList runs the artifact query before returning. The database is therefore read
            // during evaluation, and the caller gets a materialized list of names.
            return (from a in DB.Artifacts_GetArtifacts(bld.Application_Id, bld.Release_Number, bld.Build_Number, null, null)
                    select a.Artifact_Name).ToList();
        }
    }
}
