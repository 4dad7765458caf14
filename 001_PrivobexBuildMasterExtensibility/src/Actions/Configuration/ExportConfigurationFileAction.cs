/*
 * Writes one configuration file instance to disk on an agent as an action, without recording a
 * deployment. Execute finds the configuration file by name or path, then reads the version pinned
 * by the current release, falling back to the latest when none is pinned. It opens the output file
 * through the agent's file operations service and lets ConfigurationFileDeployer write the
 * content, forwarding the deployer's log messages into the action log.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    /// <summary>
    /// These attributes set the display name, description, custom editor and tag under which the
    /// action is offered.
    /// </summary>
    [DisplayName("Export Configuration File")]
    [Description("Exports a configuration file instance or template to disk without recording a deployment.")]
    [CustomEditor(typeof(ExportConfigurationFileActionEditor))]
    [Tag("configuration-files")]
    public sealed class ExportConfigurationFileAction : AgentBasedActionBase
    {
        /// <summary>
        /// The three persisted properties store the user's choices; the output directory comes from
        /// the inherited OverriddenSourceDirectory.
        /// </summary>
        [Persistent]
        public string ConfigurationFileName { get; set; }
        [Persistent]
        public string InstanceName { get; set; }
        [Persistent]
        public string CustomFileName { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Export ", new Hilite(this.ConfigurationFileName), " (", new Hilite(this.InstanceName), ")"),
                new RichDescription(
                    "to ",
                    new DirectoryHilite(
                        this.OverriddenSourceDirectory,
                        this.CustomFileName
                    )
                )
            );
        }

        protected override void Execute()
        {
            // A file qualifies by name or by path, ignoring case; a match on the configuration file
            // name sorts ahead of a match on the file path. With no match, null.
            var configFile = DB.ConfigurationFiles_GetConfigurationFiles(this.Context.ApplicationId, this.Context.DeployableId).ConfigurationFiles_Extended.Where(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase) || string.Equals(f.FilePath_Text, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)).ThenByDescending(f => string.Equals(f.FilePath_Text, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (configFile == null)
            {
                this.LogError("Could not find {0} configuration file.", this.ConfigurationFileName);
                return;
            }

            // The version comes from the current release's configuration file entries; it is null
            // when the release lists no entry for this file.
            int? version = DB.Releases_GetRelease(this.Context.ApplicationId, this.Context.ReleaseNumber).ReleaseConfigurationFiles.Where(f => f.ConfigurationFile_Id == configFile.ConfigurationFile_Id).Select(f => (int?)f.Version_Number).FirstOrDefault();
            if (version == null)
            {
                // A null version is passed unchanged to the deployer in VersionNumber.
                this.LogInformation("Configuration file version number is not specified; using latest version.");
            }

            var fileOps = this.Context.Agent.GetService<IFileOperationsExecuter>();
            // A null CustomFileName is turned into "" before CoalesceStr chooses between it and
            // the file's stored path, which is then joined onto the source directory.
            var outputFile = fileOps.CombinePath(this.Context.SourceDirectory, (this.CustomFileName ?? "").CoalesceStr(configFile.FilePath_Text));
            this.LogDebug("Writing configuration file to {0}...", outputFile);

            // The output file is opened with FileMode.Create and FileAccess.Write, and the writer
            // uses PrivobexLib.UTF8Encoding.
            using (var fileStream = fileOps.OpenFile(outputFile, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(fileStream, PrivobexLib.UTF8Encoding))
            {
                var deployer = new ConfigurationFileDeployer(
                    new ConfigurationFileDeploymentOptions
                    {
                        ConfigurationFileId = configFile.ConfigurationFile_Id,
                        InstanceName = this.InstanceName,
                        VersionNumber = version
                    }
                );

                // The deployer's messages are logged at their own level through this action.
                deployer.MessageLogged += (s, e) => this.Log(e.Level, e.Message);

                // The success message is logged only when Write returns true; the stream and
                // writer are disposed either way.
                if (deployer.Write(this.Context, writer))
                {
                    this.LogInformation("Configuration file exported.");
                }
            }
        }
    }
}
