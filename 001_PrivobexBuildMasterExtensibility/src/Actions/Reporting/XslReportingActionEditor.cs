/*
 * Edit form for XslReportingAction, which collects the executable, its arguments and working
 * directory, the report file, an optional XSL transform and the exit code behaviour.
 * CreateChildControls builds the controls that BindToForm and CreateFromForm read and write, so it
 * must run first. Two form values are inverted or derived when saved: the checkbox becomes
 * IgnoreExitCode, and a blank report file turns on reading from standard output.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    internal sealed class XslReportingActionEditor : ActionEditorBase
    {
        private FileBrowserTextBox txtWorkingDirectory;
        private FileBrowserTextBox txtExePath;
        private ValidatingTextBox txtArguments;
        private ValidatingTextBox txtOutputFilePath;
        private ValidatingTextBox txtOutputName;
        private ValidatingTextBox txtTransform;
        private CheckBox chkTreatNonZeroExitCodeAsFailure;

        public override string ServerLabel
        {
            get { return "Run on server:"; }
        }

        protected override void CreateChildControls()
        {
            this.txtWorkingDirectory = new FileBrowserTextBox();
            // Only the executable box lets the user pick files; the working directory box keeps
            // FileBrowserTextBox's default browsing.
            this.txtExePath = new FileBrowserTextBox { IncludeFiles = true };
            this.txtArguments = new ValidatingTextBox();
            this.txtOutputName = new ValidatingTextBox();
            // A blank report file shows "Read from standard output", which matches how
            // CreateFromForm sets UseCommandStandardOut.
            this.txtOutputFilePath = new ValidatingTextBox { DefaultText = "Read from standard output" };
            // New forms start with non-zero exit codes treated as failures; BindToForm overwrites
            // this from the saved action.
            this.chkTreatNonZeroExitCodeAsFailure = new CheckBox() { Text = "Treat non-zero exit code as error", Checked = true };
            // Multi-line box showing "Do not transform" when empty; its text is stored unchanged
            // as TransformXsl.
            this.txtTransform = new ValidatingTextBox() { Rows = 10, TextMode = TextBoxMode.MultiLine, DefaultText = "Do not transform" };

            this.Controls.Add(
                new SlimFormField("Report name:", this.txtOutputName),
                new SlimFormField("Working directory:", this.txtWorkingDirectory),
                new SlimFormField("Executable path:", this.txtExePath),
                new SlimFormField("Executable arguments:", this.txtArguments),
                new SlimFormField("Report file:", this.txtOutputFilePath),
                new SlimFormField("XSL transform:", this.txtTransform),
                new SlimFormField("Error behavior:", this.chkTreatNonZeroExitCodeAsFailure)
            );
        }
        public override void BindToForm(ActionBase action)
        {
            var typedExtension = (XslReportingAction)action;
            this.txtArguments.Text = typedExtension.Arguments;
            this.txtExePath.Text = typedExtension.ExePath;
            // The working directory box edits the action's overridden source directory.
            this.txtWorkingDirectory.Text = typedExtension.OverriddenSourceDirectory;
            this.txtOutputFilePath.Text = typedExtension.OutputFilePath;
            this.txtOutputName.Text = typedExtension.OutputName;
            this.txtTransform.Text = typedExtension.TransformXsl;
            // The checkbox expresses the opposite of IgnoreExitCode, so an action with
            // IgnoreExitCode false shows it checked.
            this.chkTreatNonZeroExitCodeAsFailure.Checked = !typedExtension.IgnoreExitCode;
        }
        public override ActionBase CreateFromForm()
        {
            return new XslReportingAction
            {
                Arguments = this.txtArguments.Text,
                ExePath = this.txtExePath.Text,
                OverriddenSourceDirectory = this.txtWorkingDirectory.Text,
                OutputFilePath = this.txtOutputFilePath.Text,
                OutputName = this.txtOutputName.Text,
                TransformXsl = this.txtTransform.Text,
                UseCommandStandardOut = string.IsNullOrWhiteSpace(this.txtOutputFilePath.Text),
                IgnoreExitCode = !this.chkTreatNonZeroExitCodeAsFailure.Checked
            };
        }
    }
}
