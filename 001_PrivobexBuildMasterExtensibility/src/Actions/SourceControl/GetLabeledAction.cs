/*
 * Defines a build action that fetches the source carrying a given label into the build's target
 * directory, and its editor. At run time the action requires an ILabelingProvider and may first
 * empty the target directory through the provider's agent. It then calls GetLabeled with the
 * label, the path and the target directory. Besides the persisted label, path and clear flag, the
 * editor reads and writes the inherited OverriddenTargetDirectory, while execution uses
 * Context.TargetDirectory.
 */
using System.ComponentModel;
using System.Web.UI.WebControls;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    [DisplayName("Get Labeled")]
    [Description("Gets the version of code with the specified label.")]
    [CustomEditor(typeof(GetLabeledActionEditor))]
    [RequiresInterface(typeof(ILabelingProvider))]
    [Tag("source-control")]
    public sealed class GetLabeledAction : ProviderBasedAction<SourceControlProviderBase>
    {
        [Persistent]
        public string UserDefinedLabel { get; set; }
        [Persistent]
        public string SourcePath { get; set; }
        /// <summary>
        /// When true, the target directory is emptied before the labeled source is fetched.
        /// </summary>
        [Persistent]
        public bool ClearTargetDirectory { get; set; }

        /// <summary>
        /// Reads as "Get Source from" with the path and "Labeled" with the label, then "to" with
        /// the overridden target directory.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Get Source from ", new Hilite(this.SourcePath), " Labeled ", new Hilite(UserDefinedLabel)),
                new RichDescription("to ", new DirectoryHilite(this.OverriddenTargetDirectory))
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            var labelingProvider = this.Provider as ILabelingProvider;
            // The check comes before the clear, so a provider without labeling support leaves the
            // target directory untouched.
            if (labelingProvider == null)
            {
                this.LogError(
                    $"The {this.Provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName} provider does not support labeling. Consider using the \"Get Latest\" action instead, specifying the source control path directly to a branch or tag. For more information, consult the documentation on Source Control Integration."
                );
                return;
            }

            // Clearing goes through the file operations service of the provider's agent, so it
            // acts where that agent works. It runs before the fetch so older files are not mixed
            // with the labeled ones.
            if (this.ClearTargetDirectory)
            {
                this.LogDebug($"Clearing target directory \"{this.Context.TargetDirectory}\" before getting labeled source...");
                FileOperationsExecuter.ClearDirectory(this.Provider.Agent.GetService<IFileOperationsExecuter>(), this.Context.TargetDirectory);
            }

            this.LogInformation($"Getting by label \"{this.UserDefinedLabel}\" from path \"{this.SourcePath}\" ...");
            // Argument order is label, source path, destination directory.
            labelingProvider.GetLabeled(this.UserDefinedLabel, this.SourcePath, this.Context.TargetDirectory);
            this.LogInformation("Get labeled from source control complete.");
        }
    }

    internal sealed class GetLabeledActionEditor : ActionEditorBase
    {
        private ScmBrowserTextBox txtSourcePath;
        private FileBrowserTextBox txtTargetPath;
        private ValidatingTextBox txtLabel;
        private CheckBox chkClearTargetDirectory;

        public override string ServerLabel => "Run on server:";

        public override void BindToForm(ActionBase extension)
        {
            var action = (GetLabeledAction)extension;
            this.txtSourcePath.Text = action.SourcePath;
            this.txtLabel.Text = action.UserDefinedLabel;
            // The target path box maps to the inherited OverriddenTargetDirectory, not to a
            // property declared in this class.
            this.txtTargetPath.Text = action.OverriddenTargetDirectory;
            this.chkClearTargetDirectory.Checked = action.ClearTargetDirectory;
        }

        public override ActionBase CreateFromForm()
        {
            return new GetLabeledAction
            {
                SourcePath = this.txtSourcePath.Text,
                OverriddenTargetDirectory = this.txtTargetPath.Text,
                UserDefinedLabel = this.txtLabel.Text,
                ClearTargetDirectory = this.chkClearTargetDirectory.Checked
            };
        }

        protected override void CreateChildControls()
        {
            this.txtSourcePath = new ScmBrowserTextBox { BindToControlId = "bm-action-provider-picker" };
            // An empty target box shows $CurrentDirectory as its default text.
            this.txtTargetPath = new FileBrowserTextBox { DefaultText = "$CurrentDirectory" };
            this.txtLabel = new ValidatingTextBox { Required = true };
            // The box starts checked for new actions; BindToForm replaces this with the saved
            // value when an action is edited.
            this.chkClearTargetDirectory = new CheckBox { Checked = true, Text = "Clear the target directory before getting latest source" };

            this.Controls.Add(
                new SlimFormField("From SCM path:", this.txtSourcePath),
                new SlimFormField("To directory:", this.txtTargetPath),
                new SlimFormField("Label name:", this.txtLabel),
                new SlimFormField("Additional options:", this.chkClearTargetDirectory)
            );
        }
    }
}
