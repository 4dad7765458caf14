/*
 * Returns a build number for a release. With no release parameter it simply echoes the context's
 * build number. Otherwise it resolves the application, taken by name if one is given and from the
 * context if not. It then loads the release's extended record and picks either its furthest or its
 * latest build number. A missing application or release gives an empty string, and a
 * non-BuildMaster context throws.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [ScriptAlias("BuildNumber")]
    [ScriptAlias("PackageNumber", Obsolete=true)]
    [Description("build number of the current or specified release")]
    [LegacyAlias("BLDNO")]
    [Tag("packages")]
    public sealed class PackageNumberVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        [Description(@"Must be ""furthest"" or ""latest""; the default is ""latest"".")]
        [ScriptAlias("furthestOrLatest")]
        public string FurthestOrLatest { get; set; }

        [VariableFunctionParameter(2, Optional = true)]
        [ScriptAlias("appName")]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this variable function");

            // Without an explicit release, the application and furthest/latest parameters are
            // ignored. A null context build number becomes an empty string.
            if (string.IsNullOrEmpty(this.ReleaseNumber))
                return bmContext.BuildNumber ?? string.Empty;

            var applicationId = bmContext.ApplicationId;
            if (!string.IsNullOrEmpty(this.ApplicationName))
            {
                // The name match is case-insensitive. If no application matches, applicationId
                // becomes null and the check below returns an empty string rather than falling
                // back to the context's application.
                applicationId = DB.Applications_GetApplications(null, null).FirstOrDefault(a => this.ApplicationName.Equals(a.Application_Name, StringComparison.OrdinalIgnoreCase))?.Application_Id;
            }

            if (applicationId == null)
                return string.Empty;

            var release = DB.Releases_GetRelease(applicationId, this.ReleaseNumber).Releases_Extended.FirstOrDefault();
            if (release == null)
                return string.Empty;

            // Only "furthest", in any casing, selects Furthest_Build_Number. Null, empty or any
            // other text selects Latest_Build_Number.
            if (string.Equals(this.FurthestOrLatest, "furthest", StringComparison.OrdinalIgnoreCase))
                return release.Furthest_Build_Number;
            else
                return release.Latest_Build_Number;
        }
    }
}
