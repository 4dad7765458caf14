/*
 * Form for entering a regex variable's pattern in one required text box. BindToForm and
 * CreateFromForm first make sure the box exists, then copy RegexString to it or from it.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class RegExVariableEditor : VariableEditorBase
    {
        private ValidatingTextBox txtRegex;

        protected override void CreateChildControls()
        {
            this.txtRegex = new ValidatingTextBox()
            {
                Required = true,
                Width = 250
            };

            this.Controls.Add(
                new SlimFormField("Regular expression:", this.txtRegex)
            );
        }

        public override void BindToForm(VariableBase extension)
        {
            // Needed because this method can run before the lifecycle has built the child
            // controls, which would leave txtRegex null.
            this.EnsureChildControls();
            var variable = (RegExVariable)extension;
            this.txtRegex.Text = variable.RegexString;
        }
        public override VariableBase CreateFromForm()
        {
            this.EnsureChildControls();
            // Nothing here checks that the text is a valid regular expression.
            return new RegExVariable { RegexString = this.txtRegex.Text };
        }
    }
}
