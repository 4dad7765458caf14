/*
 * Form for defining a dropdown variable's allowed values. The values are entered one per line in a
 * single required multi-line box. BindToForm and CreateFromForm both convert between that text and
 * the DiscreteDomain array.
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
    internal sealed class DiscreteDomainVariableEditor : VariableEditorBase
    {
        private ValidatingTextBox txtDomain;

        public override void BindToForm(VariableBase extension)
        {
            // Ensures txtDomain exists even if this runs before the page lifecycle has created the
            // child controls.
            this.EnsureChildControls();
            var variable = (DiscreteDomainVariable)extension;
            // Values are shown one per line; a null array shows an empty box.
            this.txtDomain.Text = string.Join(System.Environment.NewLine, variable.DiscreteDomain ?? new string[0]);
        }
        public override VariableBase CreateFromForm()
        {
            this.EnsureChildControls();
            // Splitting on LF with an optional CR accepts either line ending; blank lines are kept
            // as empty values.
            return new DiscreteDomainVariable { DiscreteDomain = Regex.Split(this.txtDomain.Text, @"\r?\n") };
        }
        protected override void CreateChildControls()
        {
            this.txtDomain = new ValidatingTextBox
            {
                Required = true,
                TextMode = TextBoxMode.MultiLine,
                Width = 250,
                Rows = 6
            };

            this.Controls.Add(
                new SlimFormField("Values:", this.txtDomain, new Div("Enter one value per line.") { Style = "font-size: 10px;" })
            );
        }
    }
}
