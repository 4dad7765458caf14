/*
 * Edits a get-latest source control action through a web form. CreateChildControls builds an SCM
 * path picker, a target directory box and a clear-directory checkbox. BindToForm copies an
 * existing action's values into them, and CreateFromForm builds a new action from their current
 * values. Both binding methods use these fields, so CreateChildControls must run before them.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    internal sealed class GetLatestActionEditor : ActionEditorBase
    {
        private ScmBrowserTextBox txtSourcePath;
        private FileBrowserTextBox txtTargetPath;
        private CheckBox chkClearTargetDirectory;
        public override string ServerLabel
        {
            get { return "Run on server:"; }
        }

        public override void BindToForm(ActionBase extension)
        {
            var action = (GetLatestAction)extension;
            this.txtSourcePath.Text = action.SourcePath;
            this.txtTargetPath.Text = action.OverriddenTargetDirectory;
            this.chkClearTargetDirectory.Checked = action.ClearTargetDirectory;
        }

        public override ActionBase CreateFromForm()
        {
            return
                new GetLatestAction
                {
                    SourcePath = this.txtSourcePath.Text,
                    OverriddenTargetDirectory = this.txtTargetPath.Text,
                    ClearTargetDirectory = this.chkClearTargetDirectory.Checked
                };
        }

        protected override void CreateChildControls()
        {
            // Ties the SCM browser to the control with this ID elsewhere on the page.
            this.txtSourcePath = new ScmBrowserTextBox { BindToControlId = "bm-action-provider-picker" };
            this.txtTargetPath = new FileBrowserTextBox { DefaultText = "$CurrentDirectory" };
            // Checked by default, so a new action clears the target directory unless the user
            // unticks it.
            this.chkClearTargetDirectory = new CheckBox
            {
                Checked = true,
                Text = "Clear the target directory before getting latest source"
            };

            // The fields appear in the order they are added here.
            this.Controls.Add(
                new SlimFormField("From SCM path:", this.txtSourcePath),
                new SlimFormField("To directory:", this.txtTargetPath),
                new SlimFormField("Additional options:", this.chkClearTargetDirectory)
            );
        }
    }
}
