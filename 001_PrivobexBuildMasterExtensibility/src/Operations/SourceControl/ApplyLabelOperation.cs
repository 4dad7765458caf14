/*
 * Applies a user-defined label to a path through a named source control provider. ExecuteAsync
 * gets the provider from the base class's GetProvider, which looks it up by ProviderName, then
 * checks that it supports labeling and calls ApplyLabel synchronously. The returned task is always
 * already completed. The provider is disposed when the using block ends, whether or not the label
 * was applied.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Controls.Plans;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Plans.ArgumentEditors;
using Privobex.BuildMaster.Extensibility.Operations.SourceControl;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;

namespace Privobex.BuildMaster.Extensibility.Operations.SourceControl
{
    [DisplayName("Apply Label")]
    [Description("Applies a label to source files in the repository.")]
    [ScriptAlias("Apply-Label")]
    [Tag("source-control")]
    [Example(@"
# tags files ""rel-0.1.4"" under MarketingPortal from the provider named Mercurial2, using the remote URL supplied in the 
# HdarsRepo repository on the master branch 
Apply-Label(
    Provider: Mercurial2,
    Label: rel-0.1.4,
    From: HdarsRepo|master:MarketingPortal/
);
")]
    public sealed class ApplyLabelOperation : SourceControlOperationBase
    {
        /// <summary>
        /// GetProvider matches this name against stored source control provider definitions,
        /// ignoring case; it is overridden here so this operation's attributes apply to it.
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
        /// Required; SourcePath, To and From are all script aliases for this one value, which
        /// reaches the provider unchanged.
        /// </summary>
        [Required]
        [ScriptAlias("SourcePath")]
        [DisplayName("Source path")]
        [ScriptAlias("To")]
        [ScriptAlias("From")]
        [Description("The path in source control to label. This path is a provider-specific string that may include additional information like branch name, etc. See the documentation on <a target=\"blank\" href=\"//privobex.com/buildmaster/extensions\">privobex.com</a> regarding the specific source control system in use.")]
        [CustomEditor(typeof(SourceControlPathEditor))]
        public string SourcePath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Label ", new Hilite(config[nameof(SourcePath)])),
                new RichDescription("with ", new Hilite(config[nameof(UserDefinedLabel)]))
            );
        }

        /// <summary>
        /// Not async, so an exception from GetProvider or ApplyLabel escapes this method directly
        /// instead of faulting the returned task.
        /// </summary>
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
                using (var provider = this.GetProvider(context))
                {
                    var versioningProvider = provider as ILabelingProvider;
                    // A provider without labeling support gets its DisplayName attribute logged in
                    // an error, and the method returns a completed task without throwing.
                    if (versioningProvider == null)
                    {
                        this.LogError(
                            string.Format("The {0} provider does not support labeling/tagging. Consider using the \"Apply-Label\" operation instead. For more information, consult the documentation on Source Control Integration.", provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName)
                        );

                        return Task.FromResult<object>(null);
                    }

                    this.LogInformation("Applying label \"" + this.UserDefinedLabel + "\" to path \"" + this.SourcePath + "\" ...");
                    // Runs synchronously, with the label and source path exactly as configured.
                    versioningProvider.ApplyLabel(this.UserDefinedLabel, this.SourcePath);
                    this.LogInformation("Apply label to source control path complete.");
                }

                return Task.FromResult<object>(null);
        }
    }
}
