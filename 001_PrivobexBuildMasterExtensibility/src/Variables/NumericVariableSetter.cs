/*
 * Text-box setter for a numeric variable that validates its input as an integer. Its value is the
 * box's raw text, with no conversion.
 */
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Numeric text box setter.
    /// </summary>
    internal sealed class NumericVariableSetter : ValidatingTextBox, IVariableSetter<NumericVariable>
    {
        public NumericVariableSetter()
        {
            // The Integer data type limits validation to whole numbers, so an input such as 1.5
            // fails.
            this.Type = ValidationDataType.Integer;
        }

        string IVariableSetter.VariableValue
        {
            get { return this.Text; }
            set { this.Text = value; }
        }
        /// <summary>
        /// A default value lets the box be left blank; the box is required only when there is no
        /// default.
        /// </summary>
        void IVariableSetter<NumericVariable>.BindToVariable(NumericVariable variable, string defaultValue)
        {
            this.DefaultText = defaultValue;
            this.Required = string.IsNullOrEmpty(defaultValue);
        }
    }
}
