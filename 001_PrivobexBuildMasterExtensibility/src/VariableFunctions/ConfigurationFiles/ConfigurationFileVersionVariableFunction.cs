/*
 * Returns, as a string, the configuration file version a release deploys. It falls back to the
 * file's latest version when no release is known or the release does not list the file. The file
 * is resolved through the shared base-class lookup, and a missing file gives null.
 */
using System;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.ConfigurationFiles
{
    [ScriptAlias("ConfigurationFileVersion")]
    [Description("version number used for deployment of the specified configuration file")]
    [Tag("configuration-files")]
    public sealed class ConfigurationFileVersionVariableFunction : ConfigurationFileVariableFunctionBase
    {
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        [VariableFunctionParameter(0, Optional = true)]
        [Description("The name of the configuration file, or defaults to single configuration file for the contextual deployable.")]
        [ScriptAlias("fileName")]
        public string ConfigurationFileName
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the release number.
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
        [Description("A specific release number, or defaults to contextual release number.")]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber
        {
            get;
            set;
        }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (!(context is IBuildMasterContext c))
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            var fileName = this.ConfigurationFileName;
            // Only a null ReleaseNumber takes the context release, and it is null if that release
            // row is not found.
            var releaseNumber = this.ReleaseNumber ?? DB.Releases_GetReleaseSlimById(c.ReleaseId)?.Release_Number;
            var file = this.TryFindConfigurationFile(c, fileName, releaseNumber);
            if (file == null)
                return null;

            // With no release at all, the latest version is the only answer available.
            if (releaseNumber == null)
                return file.LatestVersion_Version_Number.ToString();

            // For example, if the release lists version 3 the result is "3". If the release does
            // not list the file and the latest version is 5, the result is "5".
            var versionNumber = this.GetConfigurationFileVersionForDeployment(file, releaseNumber);
            if (!versionNumber.HasValue)
                return file.LatestVersion_Version_Number.ToString();

            return versionNumber.ToString();
        }
    }
}
