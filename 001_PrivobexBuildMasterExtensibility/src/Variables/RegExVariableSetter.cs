/*
 * Text-box setter that checks input against the variable's regex and passes the raw text through
 * as the value.
 */
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Validating text box setter.
    /// </summary>
    internal sealed class RegExVariableSetter : ValidatingTextBox, IVariableSetter<RegExVariable>
    {
        string IVariableSetter.VariableValue
        {
            get { return this.Text; }
            set { this.Text = value; }
        }
        void IVariableSetter<RegExVariable>.BindToVariable(RegExVariable variable, string defaultValue)
        {
            // The pattern comes from the variable definition; the box is required only when there
            // is no default.
            this.DefaultText = defaultValue;
            this.ValidationExpression = variable.RegexString;
            this.Required = string.IsNullOrEmpty(defaultValue);
        }
    }
}
