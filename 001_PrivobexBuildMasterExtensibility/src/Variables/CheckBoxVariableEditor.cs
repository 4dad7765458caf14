/*
 * Form for defining a checkbox variable. CreateChildControls builds three text boxes, BindToForm
 * copies an existing variable's strings into them, and CreateFromForm builds a new variable from
 * whatever they hold. Both of those methods read the text-box fields, so the child controls must
 * exist before either one is called.
 */
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class CheckBoxVariableEditor : VariableEditorBase
    {
        private ValidatingTextBox txtCheckedValue;
        private ValidatingTextBox txtUncheckedValue;
        private ValidatingTextBox txtDescription;

        /// <summary>
        /// Overwrites the preset "true"/"false" texts with the variable's own values; a null
        /// property leaves its box with null text.
        /// </summary>
        public override void BindToForm(VariableBase extension)
        {
            var variable = (CheckBoxVariable)extension;
            this.txtCheckedValue.Text = variable.CheckedValue;
            this.txtUncheckedValue.Text = variable.UncheckedValue;
            this.txtDescription.Text = variable.DescriptionText;
        }
        /// <summary>
        /// Returns a new object rather than changing the bound one, so the caller decides whether
        /// to save it.
        /// </summary>
        public override VariableBase CreateFromForm()
        {
            return new CheckBoxVariable()
            {
                CheckedValue = this.txtCheckedValue.Text,
                UncheckedValue = this.txtUncheckedValue.Text,
                DescriptionText = this.txtDescription.Text
            };
        }

        protected override void CreateChildControls()
        {
            // These presets are what a new variable gets if the user leaves the fields untouched.
            this.txtCheckedValue = new ValidatingTextBox() { Text = "true" };
            this.txtUncheckedValue = new ValidatingTextBox() { Text = "false" };
            // No preset text is set here, so an untouched description field yields an empty
            // description.
            this.txtDescription = new ValidatingTextBox()
            {
                DefaultText = "No custom description",
            };

            this.Controls.Add(
                new SlimFormField("Checked value:", this.txtCheckedValue),
                new SlimFormField("Unchecked value:", this.txtUncheckedValue),
                new SlimFormField("Description:", this.txtDescription)
                {
                    HelpText = "The custom description text will appear next to the checkbox when its setter is displayed."
                }
            );
        }
    }
}
