/*
 * Deploys one instance of a configuration file to the context's source directory through the
 * context's agent. ConfigurationFileName is matched against each configuration file's name or path
 * in the application. The version comes from the release's configuration file list, or the latest
 * version is used when the release lists none. The matched file is passed to
 * ConfigurationFileDeployer, whose logged messages are forwarded to this action's log. Stored
 * actions that carry a numeric ConfigurationFileId instead of a name get their name filled in
 * during deserialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.Deployment;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    [DisplayName("Deploy Configuration File")]
    [Description("Deploys an instance of a configuration file to disk.")]
    [CustomEditor(typeof(DeployConfigurationFileActionEditor))]
    [Tag("configuration-files")]
    public sealed class DeployConfigurationFileAction : AgentBasedActionBase, IMissingPersistentPropertyHandler
    {
        [Persistent]
        public string ConfigurationFileName { get; set; }
        [Persistent]
        public string InstanceName { get; set; }
        /// <summary>
        /// An empty value is turned into null before it is handed to the deployer.
        /// </summary>
        [Persistent]
        public string CustomFileName { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Deploy ", 
                    new Hilite(this.ConfigurationFileName),
                    " (", 
                    new Hilite(this.InstanceName),
                    ")"
                ),
                new RichDescription(
                    "to ",
                    new DirectoryHilite(this.OverriddenSourceDirectory)
                )
            );
        }

        protected override void Execute()
        {
            // The name may equal either the file's name or its path, compared case-insensitively.
            // Sorting puts files from the current deployable first, then name matches ahead of
            // path-only matches. For example, a same-deployable file matched only by path beats
            // another deployable's file matched by name, because the deployable is the first sort
            // key.
            var potentialMatches =
                from file in DB.ConfigurationFiles_GetConfigurationFiles(this.Context.ApplicationId).ConfigurationFiles_Extended
                let matchesDeployable = file.Deployable_Id == this.Context.DeployableId
                let matchesName = string.Equals(file.ConfigurationFile_Name, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)
                let matchesPath = string.Equals(file.FilePath_Text, this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)
                where matchesName || matchesPath
                orderby matchesDeployable descending, matchesName descending, matchesPath descending
                select file;

            var configFile = potentialMatches.FirstOrDefault();
            // When no file matches, the error is logged and the action returns without throwing or
            // deploying anything.
            if (configFile == null)
            {
                this.LogError("Could not find {0} configuration file.", this.ConfigurationFileName);
                return;
            }

            // Files without a name are identified by their path, both here and when the name is
            // filled in on deserialization.
            this.LogDebug("Found configuration file \"{0}\" for deployable \"{1}\".", configFile.ConfigurationFile_Name ?? configFile.FilePath_Text, configFile.Deployable_Name);

            // Casting to int? makes FirstOrDefault return null, not 0, when the release does not
            // list this file, and null means the latest version.
            int? versionNumber = DB.Releases_GetRelease(this.Context.ApplicationId, this.Context.ReleaseNumber)
                .ReleaseConfigurationFiles.Where(f => f.ConfigurationFile_Id == configFile.ConfigurationFile_Id)
                .Select(f => (int?)f.Version_Number)
                .FirstOrDefault();

            if (versionNumber == null)
                this.LogInformation("Configuration file version number is not specified; using latest version.");            

            var deployer = new ConfigurationFileDeployer(
                new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = configFile.ConfigurationFile_Id,
                    InstanceName = this.InstanceName,
                    VersionNumber = versionNumber,
                    TargetDirectory = this.Context.SourceDirectory,
                    FileName = Util.NullIf(this.CustomFileName, string.Empty)
                });

            // The handler is attached before Deploy so that messages raised during deployment
            // reach this action's log.
            deployer.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
            deployer.Deploy((IGenericBuildMasterContext)this.Context, (Privobex.Extensibility.Agents.Agent)this.Context.Agent);
        }

        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            // A missing or non-numeric ConfigurationFileId gives 0, so no lookup happens and the
            // name is left unchanged.
            int cfId = AH.ParseInt(missingProperties.GetValueOrDefault("ConfigurationFileId")) ?? 0;
            if (cfId > 0)
            {
                // First() throws if the lookup returns no rows for this id.
                var configFile = DB.ConfigurationFiles_GetConfigurationFile(cfId).ConfigurationFiles_Extended.First();
                this.ConfigurationFileName = configFile.ConfigurationFile_Name ?? configFile.FilePath_Text;
            }
        }
    }
}
