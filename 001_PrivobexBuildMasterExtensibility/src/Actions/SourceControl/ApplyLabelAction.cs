/*
 * Defines a build action that applies a label to a path in source control, and the form that edits
 * it. The editor copies the two persisted strings to and from its text boxes. At run time the
 * action checks that its provider implements ILabelingProvider, logs before and after, and passes
 * the label and path to ApplyLabel. If the provider cannot label, the action logs an error that
 * names the provider's display name and returns without calling it.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    [DisplayName("Apply Label")]
    [Description("Applies a label to source files in the repository.")]
    [CustomEditor(typeof(ApplyLabelActionEditor))]
    [RequiresInterface(typeof(ILabelingProvider))]
    [Tag("source-control")]
    public sealed class ApplyLabelAction : ProviderBasedAction<SourceControlProviderBase>
    {
        /// <summary>
        /// Persisted with the action and passed unchanged to ApplyLabel as the label name.
        /// </summary>
        [Persistent]
        public string UserDefinedLabel { get; set; }
        [Persistent]
        public string SourcePath { get; set; }

        /// <summary>
        /// Builds a two-part summary: "Label" followed by the highlighted path, then "with"
        /// followed by the highlighted label.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Label ", new Hilite(this.SourcePath)),
                new RichDescription("with ", new Hilite(this.UserDefinedLabel))
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            var labelingProvider = this.Provider as ILabelingProvider;
            // The provider is cast and checked here whatever the RequiresInterface attribute
            // declares. On failure nothing is thrown: the error log is the only sign that no label
            // was applied.
            if (labelingProvider == null)
            {
                this.LogError(
                    $"The {this.Provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName} provider does not support labeling. Consider using the \"Tag\" action instead. For more information, consult the documentation on Source Control Integration."
                );
                return;
            }

            this.LogInformation($"Applying label \"{this.UserDefinedLabel}\" to path \"{this.SourcePath}\" ...");
            // Argument order is label first, then path.
            labelingProvider.ApplyLabel(this.UserDefinedLabel, this.SourcePath);
            this.LogInformation("Apply label to source control path complete.");
        }
    }

    internal sealed class ApplyLabelActionEditor : ActionEditorBase
    {
        private ScmBrowserTextBox txtSourcePath;
        private ValidatingTextBox txtLabel;

        public override string ServerLabel => "Run on server:";

        public override void BindToForm(ActionBase extension)
        {
            var action = (ApplyLabelAction)extension;
            this.txtSourcePath.Text = action.SourcePath;
            this.txtLabel.Text = action.UserDefinedLabel;
        }

        public override ActionBase CreateFromForm()
        {
            return new ApplyLabelAction
            {
                SourcePath = this.txtSourcePath.Text,
                UserDefinedLabel = this.txtLabel.Text
            };
        }

        protected override void CreateChildControls()
        {
            // BindToControlId names the provider picker element on the page. Only the label box is
            // marked Required, so the path may be saved empty.
            this.txtSourcePath = new ScmBrowserTextBox { BindToControlId = "bm-action-provider-picker" };
            this.txtLabel = new ValidatingTextBox { Required = true };

            this.Controls.Add(
                new SlimFormField("To SCM path:", this.txtSourcePath),
                new SlimFormField("Label name:", this.txtLabel) { HelpText = "Labels are generally most useful when they reference the BuildMaster release and build numbers, e.g. $ReleaseNumber.$BuildNumber"}
            );
        }
    }
}
