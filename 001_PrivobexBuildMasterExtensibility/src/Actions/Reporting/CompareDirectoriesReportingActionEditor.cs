/*
 * Edit form for CompareDirectoriesReportingAction, which lets the user pick a previous directory,
 * a current directory, a report name and whether unchanged items are included. BindToForm fills
 * the two directory boxes from the overridden source and target directories when a target override
 * exists, and from Path1 and Path2 otherwise. CreateFromForm always writes the boxes back to Path1
 * and Path2. The controls come from CreateChildControls, so it must run first.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    internal sealed class CompareDirectoriesReportingActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtOutputName;
        private FileBrowserTextBox txtPreviousDirectory;
        private FileBrowserTextBox txtCurrentDirectory;
        private CheckBox chkIncludeUnchanged;

        public override string ServerLabel
        {
            get { return "On server:"; }
        }

        public override void BindToForm(ActionBase extension)
        {
            var action = (CompareDirectoriesReportingAction)extension;

            // The cast exposes OverriddenTargetDirectory from AgentBasedActionBase. A non-empty
            // target override switches both boxes to the override pair, so a source override alone
            // is ignored.
            if (!string.IsNullOrEmpty(((AgentBasedActionBase)action).OverriddenTargetDirectory))
            {
                this.txtPreviousDirectory.Text = action.OverriddenSourceDirectory;
                this.txtCurrentDirectory.Text = action.OverriddenTargetDirectory;
            }
            else
            {
                this.txtPreviousDirectory.Text = action.Path1;
                this.txtCurrentDirectory.Text = action.Path2;
            }

            this.txtOutputName.Text = action.OutputName;
            this.chkIncludeUnchanged.Checked = action.IncludeUnchanged;
        }

        public override ActionBase CreateFromForm()
        {
            // The previous directory maps to Path1 and the current directory to Path2; the
            // Overridden directory properties are not set here.
            return new CompareDirectoriesReportingAction()
            {
                OutputName = this.txtOutputName.Text,
                Path1 = this.txtPreviousDirectory.Text,
                Path2 = this.txtCurrentDirectory.Text,
                IncludeUnchanged = this.chkIncludeUnchanged.Checked
            };
        }

        protected override void CreateChildControls()
        {
            this.txtOutputName = new ValidatingTextBox { Required = true };
            // When a directory box is empty it displays $CurrentDirectory as its default text.
            this.txtPreviousDirectory = new FileBrowserTextBox { DefaultText = "$CurrentDirectory" };
            this.txtCurrentDirectory = new FileBrowserTextBox { DefaultText = "$CurrentDirectory" };
            this.chkIncludeUnchanged = new CheckBox { Text = "Include unchanged files and directories in report" };

            this.Controls.Add(
                new SlimFormField("Previous directory:", this.txtPreviousDirectory)
                {
                    HelpText = "The \"reference\" or \"from\" directory containing the initial state of the files and subdirectories."
                },
                new SlimFormField("Current directory:", this.txtCurrentDirectory)
                {
                    HelpText = "The \"to\" directory containing the final state of the files and subdirectories."
                },
                new SlimFormField("Report name:", this.txtOutputName),
                new SlimFormField("Additional options:", chkIncludeUnchanged)
            );
        }
    }
}
