/*
 * Fetches the latest contents of a source control path into a directory on the agent. ExecuteAsync
 * first prepares the target directory through the agent's file service, clearing it when
 * ClearTargetDirectory is set and then ensuring it exists. Only afterwards does it look up the
 * named provider and call GetLatest. Because preparation comes first, an unknown provider name is
 * reported only after the target may already have been cleared.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Web.Controls.Plans;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Privobex.Web.Plans.ArgumentEditors;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;

namespace Privobex.BuildMaster.Extensibility.Operations.SourceControl
{
    [DisplayName("Get Latest")]
    [Description("Gets the latest version of code from a repository.")]
    [ScriptAlias("Get-Latest-Source")]
    [ScriptNamespace("SourceControl", PreferUnqualified = true)]
    [Tag("source-control")]
    [Example(@"
# get the latest MarketingPortal files from the provider named Mercurial2, using the remote URL supplied in the 
# HdarsRepo repository on the featureXYZ branch 
Get-Latest-Source(
    Provider: Mercurial2,
    From: HdarsRepo|featureXYZ:MarketingPortal/
);
")]
    public sealed class GetLatestOperation : SourceControlOperationBase
    {
        /// <summary>
        /// Matched case-insensitively by GetProvider against stored source control provider
        /// definitions.
        /// </summary>
        [Required]
        [ScriptAlias("Provider")]
        [DisplayName("Provider name")]
		[SuggestableValue(typeof(SourceControlProviderNameSuggestionProvider))]
        public override string ProviderName { get; set; }

        /// <summary>
        /// Required; From is an alias. The provider-specific string is passed to GetLatest
        /// unchanged.
        /// </summary>
        [Required]
        [ScriptAlias("SourcePath")]
        [ScriptAlias("From")]
        [DisplayName("Source path")]
        [Description("The path in source control to get latest from. This path is a provider-specific string that may include additional information like branch name, etc. See the documentation on <a target=\"blank\" href=\"//privobex.com/buildmaster/extensions\">privobex.com</a> regarding the specific source control system in use.")]
        [CustomEditor(typeof(SourceControlPathEditor))]
        public string SourcePath { get; set; }

        /// <summary>
        /// Both ToDirectory and To bind here; the value goes through context.ResolvePath before
        /// being used on the agent.
        /// </summary>
        [ScriptAlias("ToDirectory")]
        [ScriptAlias("To")]
        [DisplayName("To directory")]
        [PlaceholderText("$WorkingDirectory")]
        [FilePathEditor]
        public string TargetPath { get; set; }

        /// <summary>
        /// Listed under Advanced; defaults to true, so existing files in the target are removed
        /// unless ClearTarget is set to false.
        /// </summary>
        [Category("Advanced")]
        [ScriptAlias("ClearTarget")]
        [DisplayName("Clear target")]
        [DefaultValue(true)]
        [Description("When set to true, clears the target directory before getting the files.")]
        public bool ClearTargetDirectory { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Get latest source from ", new Hilite(config[nameof(SourcePath)])),
                new RichDescription("to ", new DirectoryHilite(config[nameof(TargetPath)]))
            );
        }

        /// <summary>
        /// No capability check is needed here, because GetLatest is called on the provider base
        /// type itself.
        /// </summary>
        async public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            var fileOps = await context.Agent.GetServiceAsync<IFileOperationsExecuter>().ConfigureAwait(false);

            string targetPath = context.ResolvePath(this.TargetPath);

            if (this.ClearTargetDirectory)
            {
                this.LogDebug("Clearing target directory \"" + targetPath + "\" before getting latest source...");
                await fileOps.ClearDirectoryAsync(targetPath).ConfigureAwait(false);
                this.LogDebug("Directory cleared.");
            }

            this.LogDebug("Ensuring that target directory " + targetPath + " exists...");
            await fileOps.CreateDirectoryAsync(targetPath).ConfigureAwait(false);

            // The provider is created only after the directory work, and it is disposed when the
            // block ends even if GetLatest throws.
            using (var provider = this.GetProvider(context))
            {
                this.LogInformation("Getting latest source code from path \"" + this.SourcePath + "\"...");
                provider.GetLatest(this.SourcePath, targetPath);
                this.LogInformation("Get latest from source control complete.");
            }
        }
    }
}
