/*
 * Shared base for the configuration-file operations. It holds their settings and resolves which
 * configuration file, and which version of it, to use. FindFile matches ConfigurationFileName
 * against the application's configuration files by name or by path. It prefers the context's
 * deployable, then a name match over a path match. It then reads the version that the current
 * release pins for that file. A missing file is logged as an error and returned as a null file,
 * which derived operations check before doing any work.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Configuration
{
    /// <summary>
    /// An instance of a configuration file of the application, in the version the release names (else the latest), as
    /// the legacy configuration file actions find it.
    /// </summary>
    public abstract class ConfigurationFileOperationBase : ExecuteOperation
    {
        /// <summary>
        /// Matched case-insensitively against both the configuration file's name and its path.
        /// </summary>
        [ScriptAlias("Name")]
        [DisplayName("Configuration file")]
        [SuggestableValue(typeof(ConfigurationFileNameSuggestionProvider))]
        public string ConfigurationFileName { get; set; }
        [ScriptAlias("Instance")]
        [DisplayName("Instance")]
        [SuggestableValue(typeof(InstanceNameSuggestionProvider))]
        public string InstanceName { get; set; }
        /// <summary>
        /// Resolved against the execution context by derived operations; the placeholder shows the
        /// working directory.
        /// </summary>
        [ScriptAlias("ToDirectory")]
        [DisplayName("To directory")]
        [PlaceholderText("$WorkingDirectory")]
        public string TargetDirectory { get; set; }
        [ScriptAlias("ToFileName")]
        [DisplayName("File name")]
        [PlaceholderText("the configuration file's path")]
        public string OutputFileName { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription("Deploy ", new Hilite(config[nameof(ConfigurationFileName)]), " (", new Hilite(config[nameof(InstanceName)]), ")"), new RichDescription("to ", new DirectoryHilite(config[nameof(TargetDirectory)])));

        /// <summary>The file named (by name, else path; of the context's deployable first) and the release's version of it;
        /// null file when there is none.</summary>
        protected (ConfigurationFiles_Extended File, int? Version) FindFile(IGenericBuildMasterContext context)
        {
            // OrderByDescending on a bool puts true first, so a file of the context's deployable
            // beats any other file, and only then does a name match beat a path match. For
            // example, file A, named "web.config" under another deployable, and file B, with path
            // "web.config" under the context's deployable, both match "web.config", and B is
            // chosen.
            var file = DB.ConfigurationFiles_GetConfigurationFiles(context.ApplicationId).ConfigurationFiles_Extended
                .Where(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase) || string.Equals(f.FilePath_Text, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Deployable_Id == context.DeployableId)
                .ThenByDescending(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            // A missing file is reported here and signalled to callers by the null file, not by an
            // exception.
            if (file == null)
            {
                this.LogError($"Could not find {this.ConfigurationFileName} configuration file.");
                return (null, null);
            }

            // The version comes from the release's own list of configuration files; a null version
            // means the file is not pinned, and the latest version is used.
            int? version = DB.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).ReleaseConfigurationFiles
                .Where(f => f.ConfigurationFile_Id == file.ConfigurationFile_Id).Select(f => (int?)f.Version_Number).FirstOrDefault();
            if (version == null)
                this.LogInformation("Configuration file version number is not specified; using latest version.");
            return (file, version);
        }
    }
}
