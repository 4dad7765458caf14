/*
 * Supplies the editor form for SetVariableFromFileAction. The file picker holds one full path,
 * which BindToForm builds from the action's directory and file name and CreateFromForm splits back
 * into those two parts. The regex fields are kept only while the checkbox is ticked.
 * CreateChildControls builds the controls and ties the visibility of the regex panel to the
 * checkbox, and it must run before either bind method uses the fields.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Actions.Variables;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.Variables
{
    internal sealed class SetVariableFromFileActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtVariableName;
        private FileBrowserTextBox txtFileName;
        private ValidatingTextBox txtMaxLength;
        private ValidatingTextBox txtRegularExpression;
        private ValidatingTextBox txtRegularExpressionGroup;
        private CheckBox chkUseRegularExpression;

        public override string ServerLabel => "On server:";

        public override void BindToForm(ActionBase extension)
        {
            var context = (SetVariableFromFileAction)extension;
            this.txtVariableName.Text = context.VariableName;
            // A null directory is treated as empty, so the box shows only the file name when no
            // directory was overridden.
            this.txtFileName.Text = PathEx.Combine(context.OverriddenSourceDirectory ?? string.Empty, context.FileName);
            this.txtMaxLength.Text = (""+context.MaxLength);
            this.txtRegularExpression.Text = context.RegularExpression;
            this.txtRegularExpressionGroup.Text = context.RegularExpressionGroup;
            // The checkbox state is not stored but derived: it is ticked exactly when the action
            // has a non-empty regex.
            this.chkUseRegularExpression.Checked = !string.IsNullOrEmpty(context.RegularExpression);
        }
        public override ActionBase CreateFromForm()
        {
            // The file path is split back into directory and file name. MaxLength is parsed
            // directly from the box, which is validated as a required integer. An unticked
            // checkbox stores null for both regex fields even if text remains in them, which sends
            // Execute down the whole-file path.
            return new SetVariableFromFileAction() 
            {
                VariableName = this.txtVariableName.Text,
                FileName = PathEx.GetFileName(this.txtFileName.Text),
                OverriddenSourceDirectory = PathEx.GetDirectoryName(this.txtFileName.Text),
                MaxLength = int.Parse(this.txtMaxLength.Text),
                RegularExpression = this.chkUseRegularExpression.Checked ? this.txtRegularExpression.Text : null,
                RegularExpressionGroup = this.chkUseRegularExpression.Checked ? this.txtRegularExpressionGroup.Text : null
            };
        }

        protected override void CreateChildControls()
        {
            this.txtVariableName = new ValidatingTextBox
            {
                MaxLength = 50,
                Required = true
            };
            this.txtFileName = new FileBrowserTextBox
            {
                IncludeFiles = true,
                Required = true
            };
            // Starts at 1000, the same as the action's own default, and accepts at most ten
            // characters.
            this.txtMaxLength = new ValidatingTextBox
            {
                MaxLength = 10,
                Required = true,
                Type = System.Web.UI.WebControls.ValidationDataType.Integer,
                Text = "1000"
            };

            // The default text describes what happens when this field is left blank.
            this.txtRegularExpression = new ValidatingTextBox
            {
                DefaultText = "Match whole file"
            };

            this.txtRegularExpressionGroup = new ValidatingTextBox
            {
                DefaultText = "Use full match"
            };

            this.chkUseRegularExpression = new CheckBox { Text = "Use Regular Expression" };
            var divRegularExpression = new Div(
                new Div("Regular expression:"),
                new Div(txtRegularExpression),
                new Div("Regular expression group name/index:"),
                new Div(txtRegularExpressionGroup)
            );

            this.Controls.Add(
                new SlimFormField("From file:", this.txtFileName),
                new SlimFormField("Variable name:", this.txtVariableName),
                new SlimFormField("Maximum length:", this.txtMaxLength) { HelpText = "The maximum length of text to read from the file, starting at the beginning of the file."},
                new SlimFormField("Regular expression matching:", 
                    new Div(this.chkUseRegularExpression),
                    new Div(divRegularExpression)
                ){ HelpText = "Optionally specify a regular expression to select only a portion of the file as the variable value."}
            );

            // Shows the regex inputs only while the checkbox is ticked.
            this.Controls.BindVisibility(this.chkUseRegularExpression, divRegularExpression);
        }
    }
}
