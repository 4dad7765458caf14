/*
 * Retrieves the files carrying a given label from a source control path into a directory on the
 * agent. ExecuteAsync looks up the provider by name and confirms that it supports labeling. It
 * then resolves the target directory against the execution context, optionally clears it and makes
 * sure it exists. Finally it asks the provider to write the labeled files there. The capability
 * check comes before any file system work, so an unsupported provider leaves the target directory
 * untouched.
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
    [DisplayName("Get Labeled")]
    [Description("Gets the version of code from a repository with the specified label or tag.")]
    [ScriptAlias("Get-Labeled-Source")]
    [Tag("source-control")]
    [Example(@"
# get the files tagged rel-0.1.4 under MarketingPortal from the provider named Mercurial2, using the remote URL supplied in the 
# HdarsRepo repository on the master branch 
Get-Latest-Source(
    Provider: Mercurial2,
    Label: rel-0.1.4,
    From: HdarsRepo|master:MarketingPortal/
);
")]
    public sealed class GetLabeledOperation : SourceControlOperationBase
    {
        /// <summary>
        /// Matched case-insensitively against stored source control provider definitions by
        /// GetProvider.
        /// </summary>
        [Required]
        [ScriptAlias("Provider")]
        [DisplayName("Provider name")]
		[SuggestableValue(typeof(SourceControlProviderNameSuggestionProvider))]
        public override string ProviderName { get; set; }

        [Required]
        [ScriptAlias("Label")]
        [DisplayName("Label/tag")]
        public string UserDefinedLabel { get; set; }

        /// <summary>
        /// Optional here, unlike in the sibling operations; whatever value is set, including null,
        /// is handed to GetLabeled as is.
        /// </summary>
        [ScriptAlias("SourcePath")]
        [ScriptAlias("From")]
        [DisplayName("Source path")]
        [Description("The path in source control to get labeled from. This path is a provider-specific string that may include additional information like branch name, etc. See the documentation on <a target=\"blank\" href=\"//privobex.com/buildmaster/extensions\">privobex.com</a> regarding the specific source control system in use.")]
        [CustomEditor(typeof(SourceControlPathEditor))]
        public string SourcePath { get; set; }

        /// <summary>
        /// The placeholder shows $WorkingDirectory in the editor; the raw value is always passed
        /// through context.ResolvePath before any use.
        /// </summary>
        [ScriptAlias("ToDirectory")]
        [ScriptAlias("To")]
        [DisplayName("To directory")]
        [PlaceholderText("$WorkingDirectory")]
        [FilePathEditor]
        public string TargetPath { get; set; }

        /// <summary>
        /// Defaults to true, so the target directory is emptied unless the plan sets ClearTarget to
        /// false.
        /// </summary>
        [ScriptAlias("ClearTarget")]
        [DisplayName("Clear target")]
        [DefaultValue(true)]
        [Description("When set to true, clears the target directory before getting the files.")]
        public bool ClearTargetDirectory { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Get source from ", new Hilite(config[nameof(SourcePath)]), " labeled ", new Hilite(config[nameof(UserDefinedLabel)])),
                new RichDescription("to ", new DirectoryHilite(config[nameof(TargetPath)]))
            );
        }

        /// <summary>
        /// Async because the agent's file service is awaited; ConfigureAwait(false) lets the
        /// continuations run without returning to the original synchronization context.
        /// </summary>
        async public override Task ExecuteAsync(IOperationExecutionContext context)
        {
                using (var provider = this.GetProvider(context))
                {
                    var versioningProvider = provider as ILabelingProvider;
                    if (versioningProvider == null)
                    {
                        this.LogError(
                            "The " + provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName + " provider does not support labeling. Consider using the \"Get-Latest-Source\" operation instead, specifying the source control path directly to a branch or tag. For more information, consult the documentation on Source Control Integration."
                            );

                        return;
                    }

                    // Clearing and creating the directory go through the agent's file service,
                    // which is the same agent that GetProvider attached to the provider.
                    var fileOps = await context.Agent.GetServiceAsync<IFileOperationsExecuter>().ConfigureAwait(false);

                    string targetPath = context.ResolvePath(this.TargetPath);

                    // The optional clear comes before creation, so the directory is ensured to
                    // exist just before the provider writes into it.
                    if (this.ClearTargetDirectory)
                    {
                        this.LogDebug("Clearing target directory \"" + targetPath + "\" before getting labeled source...");
                        await fileOps.ClearDirectoryAsync(targetPath).ConfigureAwait(false);
                        this.LogDebug("Directory cleared.");
                    }

                    this.LogDebug("Ensuring that target directory " + targetPath + " exists...");
                    await fileOps.CreateDirectoryAsync(targetPath).ConfigureAwait(false);

                    this.LogInformation("Getting by label \"" + this.UserDefinedLabel + "\" from path \"" + this.SourcePath + "\" ...");
                    // Synchronous call that receives the resolved target path, not the raw
                    // TargetPath value.
                    versioningProvider.GetLabeled(this.UserDefinedLabel, this.SourcePath, targetPath);
                    this.LogInformation("Get labeled from source control complete.");
                }
        }
    }
}
