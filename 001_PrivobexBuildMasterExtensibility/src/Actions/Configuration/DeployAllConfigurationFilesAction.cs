/*
 * Deploys each active configuration file of the current deployable that has an instance named
 * InstanceName into the context's source directory. Execute loads the deployable's files and
 * instances, joins them with the current release's configuration file entries to find a version
 * number, and keeps only files with a matching instance. Each selected file goes to its own
 * ConfigurationFileDeployer, whose messages are relayed into this action's log. A failed
 * deployment stops the remaining files unless ResumeNextOnError is set.
 */
using Privobex.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Models;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Configurations;
using Privobex.Diagnostics;
using System.ComponentModel;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    /// <summary>
    /// Action to deploy all configuration files for a deployable/server role.
    /// </summary>
    [DisplayName("Deploy Multiple Configuration Files")]
    [Description("Deploys all configuration files associated with a deployable.")]
    [CustomEditor(typeof(DeployAllConfigurationFilesActionEditor))]
    [RequiresInterface(typeof(IFileOperationsExecuter))]
    [Tag("configuration-files")]
    public sealed class DeployAllConfigurationFilesAction : AgentBasedActionBase
    {
        /// <summary>
        /// Persisted instance name; it is compared case-insensitively with each file's instance
        /// names, and files with no matching instance are not deployed.
        /// </summary>
        [Persistent]
        public string InstanceName { get;set; }

        /// <summary>
        /// Gets an optional action description.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Deploy Configuration Files (", new Hilite(InstanceName), ")"),
                new RichDescription("to ", new DirectoryHilite(this.OverriddenSourceDirectory))
            );
        }
        /// <summary>
        /// Runs the current Privobex.BuildMaster.Extensibility.Actions.ActionBase instance with the current execution.
        /// </summary>
        protected override void Execute()
        {
            // A null DeployableId becomes 0 here, so a missing id and a non-positive id both end
            // the action with an error before any database call.
            if (this.Context.DeployableId.GetValueOrDefault() < 1)
            {
                this.LogError("This action requires its containing action group to specify a deployable.");
                return;
            }

            var vars = DB.ConfigurationFiles_GetConfigurationFiles(this.Context.ApplicationId, this.Context.DeployableId, true, true);
            // Inactive files are dropped before any join, so they are never deployed even when
            // they have a matching instance.
            var activeConfigFiles = vars.ConfigurationFiles_Extended.Where(c => c.Active_Indicator);
            if (!activeConfigFiles.Any())
            {
                this.LogWarning("There are no configuration files associated with the current deployable.");
                return;
            }

            var release = DB.Releases_GetRelease(this.Context.ApplicationId, this.Context.ReleaseNumber);
            // The query is deferred and runs in the foreach. The first GroupJoin attaches the
            // release's entries for each file, which may be none. The second attaches the file's
            // instances, and Where keeps files with an instance named InstanceName, so "Prod"
            // matches "PROD". Version is the first release entry's Version_Number, or null when
            // the release has no entry for that file.
            var template = activeConfigFiles.GroupJoin(
                release.ReleaseConfigurationFiles, 
                c => c.ConfigurationFile_Id, 
                r => r.ConfigurationFile_Id, 
                (c, configReleases) => new { c, configReleases })
                .GroupJoin(
                    vars.ConfigurationFileInstances_Extended, 
                    a => a.c.ConfigurationFile_Id, 
                    i => i.ConfigurationFile_Id, 
                    (a, configInstances) => new { a.c, a.configReleases, configInstances })
                .Where(a => a.configInstances.Any(i => string.Equals(this.InstanceName, i.Instance_Name, StringComparison.OrdinalIgnoreCase)))
                .Select(a => new { ConfigFile = a.c, Version = a.configReleases.Select(r => (int?)r.Version_Number).FirstOrDefault() });

            foreach (var c in template)
            {
                this.LogInformation("Beginning deployment for {0}...", c.ConfigFile.ConfigurationFile_Name ?? c.ConfigFile.FilePath_Text);

                // A null version is still passed to the deployer unchanged; only this message
                // reports that the latest version is used.
                if (c.Version == null)
                    this.LogInformation("Configuration file version number is not specified; using latest version.");

                var tmpl = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = c.ConfigFile.ConfigurationFile_Id,
                    InstanceName = this.InstanceName,
                    VersionNumber = c.Version,
                    TargetDirectory = this.Context.SourceDirectory
                });
                // Subscribing before Deploy lets the deployer's messages reach this action's log
                // at their original level.
                tmpl.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
                // A false result ends the loop and skips the remaining files, unless
                // ResumeNextOnError is set, in which case the next file is tried.
                if (!tmpl.Deploy(this.Context, this.Context.Agent) && !this.ResumeNextOnError)
                    break;
            }
        }
    }
}
