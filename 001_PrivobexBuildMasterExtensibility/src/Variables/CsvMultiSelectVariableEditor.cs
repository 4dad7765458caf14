/*
 * Form for defining a CSV tags variable. It offers a multi-line box with one tag per line and a
 * checkbox for allowing new tags. BindToForm joins the stored tags with newlines, and
 * CreateFromForm splits the text back into an array.
 */
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class CsvMultiSelectVariableEditor : VariableEditorBase
    {
        private ValidatingTextBox txtTags;
        private CheckBox chkAllowTagCreation;

        public override void BindToForm(VariableBase extension)
        {
            // Unlike some sibling editors, this method does not call EnsureChildControls before it
            // uses the fields.
            var variable = (CsvMultiSelectVariable)extension;
            // A null tag array binds as an empty box.
            this.txtTags.Text = string.Join(System.Environment.NewLine, variable.Tags ?? new string[0]);
            this.chkAllowTagCreation.Checked = variable.AllowTagCreation;
        }
        public override VariableBase CreateFromForm()
        {
            return new CsvMultiSelectVariable 
            { 
                Tags = Regex.Split(this.txtTags.Text, @"\r?\n"),
                AllowTagCreation = this.chkAllowTagCreation.Checked
            };
        }
        protected override void CreateChildControls()
        {
            // Required blocks an empty tag list from being saved, as far as the text box's
            // validation is enforced.
            this.txtTags = new ValidatingTextBox
            {
                Required = true,
                TextMode = TextBoxMode.MultiLine,
                Width = 250,
                Rows = 6
            };
            this.chkAllowTagCreation = new CheckBox { Text = "Allow new values that are not in the tag list" };

            this.Controls.Add(
                new SlimFormField(
                    "Tags:",
                    this.txtTags,
                    new Div("Enter one value per line.") { Style = "font-size: 10px;" }
                ),
                new SlimFormField("Options:", this.chkAllowTagCreation)
            );
        }
    }
}
