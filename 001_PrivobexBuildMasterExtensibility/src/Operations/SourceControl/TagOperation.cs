/*
 * Copies one source control path to another, for example a trunk to a tag or branch path, with an
 * optional comment. ExecuteAsync obtains the named provider through GetProvider and requires it to
 * implement the branching interface. It then calls Branch with the source, target and comment. The
 * work is synchronous: the method returns an already completed task, and the provider is disposed
 * when the using block exits.
 */
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Controls.Plans;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Plans.ArgumentEditors;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Extensibility.Operations.SourceControl;

namespace Privobex.BuildMaster.Extensibility.Operations.SourceControl
{
    [DisplayName("Tag")]
    [Description("Copies a path in Source Control to a tag.")]
    [ScriptAlias("Tag-Path")]
    [Tag("source-control")]
    [Example(@"
# tags files ""rel-0.1.4"" under MarketingPortal from the provider named Mercurial2, using the remote URL supplied in the 
# HdarsRepo repository on the master branch 
Tag-Path(
    Provider: MySvn,
    From: /myapp/trunk,
    To: /myapp/branches/$ReleaseNumber
);
")]
    public sealed class TagOperation : SourceControlOperationBase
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
        /// Required; SourcePath and From bind here, and the value is passed to Branch unchanged.
        /// </summary>
        [Required]
        [ScriptAlias("SourcePath")]
        [DisplayName("Source path")]
        [ScriptAlias("From")]
        [Description("The path in source control to branch/tag from. This path is a provider-specific string that may include additional information like branch name, etc. See the documentation on <a target=\"blank\" href=\"//privobex.com/buildmaster/extensions\">privobex.com</a> regarding the specific source control system in use.")]
        [CustomEditor(typeof(SourceControlPathEditor))]
        public string SourcePath { get; set; }

        /// <summary>
        /// Required destination in the provider's own path format; only the To alias binds here.
        /// </summary>
        [Required]
        [ScriptAlias("To")]
        [DisplayName("Tag/branch path")]
        [CustomEditor(typeof(SourceControlPathEditor))]
        public string TargetPath { get; set; }

        /// <summary>
        /// Optional; handed to Branch as is, so an unset comment reaches the provider as null.
        /// </summary>
        [ScriptAlias("Comment")]
        public string Comment { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Tag ", new Hilite(config[nameof(SourcePath)])),
                new RichDescription("to ", new Hilite(config[nameof(TargetPath)]))
            );
        }

        /// <summary>
        /// Not async, so exceptions from GetProvider or Branch escape directly instead of faulting
        /// the returned task.
        /// </summary>
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
                using (var provider = this.GetProvider(context))
                {
                    var branchingProvider = provider as Extensibility.Providers.SourceControl.IBranchingProvider;
                    // Tagging relies on the branching interface; a provider without it gets an
                    // error logged with its DisplayName attribute and a completed task, with no
                    // exception.
                    if (branchingProvider == null)
                    {
                        this.LogError(string.Format(
                            "The {0} provider does not support labeling/tagging. Consider using the \"Tag\" operation instead. For more information, consult the documentation on Source Control Integration.", provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName
                        ));

                        return Task.FromResult<object>(null);
                    }

                    this.LogDebug("Tagging from source path \"" + this.SourcePath + "\" to path \"" + this.TargetPath + "\" with comment \"" + this.Comment + "\"...");
                    branchingProvider.Branch(this.SourcePath, this.TargetPath, this.Comment);
                    this.LogInformation("Tag complete.");
                }

                return Task.FromResult<object>(null);
        }
    }
}
