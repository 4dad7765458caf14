/*
 * Defines a build action that fetches the latest source from a repository path into the build's
 * target directory. It can first clear that directory through the file operations service of the
 * provider's agent. Unlike the labeling and tagging actions, it checks for no extra interface and
 * calls GetLatest on SourceControlProviderBase directly.
 */
using System.ComponentModel;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    [DisplayName("Get Latest")]
    [Description("Gets the latest version of code in a repository.")]
    [CustomEditor(typeof(GetLatestActionEditor))]
    [Tag("source-control")]
    public sealed class GetLatestAction : ProviderBasedAction<SourceControlProviderBase>
    {
        [Persistent]
        public string SourcePath { get; set; }
        /// <summary>
        /// When true, the target directory is emptied before the fetch.
        /// </summary>
        [Persistent]
        public bool ClearTargetDirectory { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Get Latest Source from ", new Hilite(this.SourcePath)),
                new RichDescription("to ", new DirectoryHilite(this.OverriddenTargetDirectory))
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            // Clearing comes first so the fetched files land in an empty directory.
            if (this.ClearTargetDirectory)
            {
                this.LogDebug($"Clearing target directory \"{this.Context.TargetDirectory}\" before getting latest source...");
                FileOperationsExecuter.ClearDirectory(this.Provider.Agent.GetService<IFileOperationsExecuter>(), this.Context.TargetDirectory);
            }

            this.LogInformation($"Getting latest source code from path \"{this.SourcePath}\"...");
            // Passes the source path and Context.TargetDirectory in that order; the description
            // shows OverriddenTargetDirectory instead.
            this.Provider.GetLatest(this.SourcePath, this.Context.TargetDirectory);
            this.LogInformation("Get latest from source control complete.");
        }
    }
}
