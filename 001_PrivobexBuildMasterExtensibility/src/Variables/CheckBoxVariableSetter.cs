/*
 * Renders a checkbox variable as an ASP.NET CheckBox. The variable's checked and unchecked strings
 * are cached at bind time, and they map the box state to and from a string value.
 */
using System;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class CheckBoxVariableSetter : CheckBox, IVariableSetter2<CheckBoxVariable>, IVariableSetter<CheckBoxVariable>, IVariableSetter
    {
        private string checkedValue;
        private string uncheckedValue;

        /// <summary>
        /// Reading maps the box state to a string: if the box is ticked, the result is
        /// checkedValue; otherwise, it is uncheckedValue.
        /// </summary>
        public string VariableValue
        {
            get
            {
                if (!this.Checked)
                    return this.uncheckedValue;
                return this.checkedValue;
            }
            set
            {
                // Ordinal, case-sensitive match: with checked value "true", an input of "True" or
                // "yes" leaves the box unticked.
                this.Checked = string.Equals(value, this.checkedValue, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// The cached values have to be set before the default is assigned, because the
        /// VariableValue setter compares against checkedValue.
        /// </summary>
        public void BindToVariable(CheckBoxVariable variable, string defaultValue)
        {
            this.Text = variable.DescriptionText;
            this.checkedValue = variable.CheckedValue;
            this.uncheckedValue = variable.UncheckedValue;
            ((IVariableSetter)this).VariableValue = defaultValue;
        }

        /// <summary>
        /// Context-aware overload; the context is ignored and binding is the same as the
        /// two-argument form.
        /// </summary>
        public void BindToVariable(IGenericBuildMasterContext context, CheckBoxVariable variable, string defaultValue)
        {
            this.BindToVariable(variable, defaultValue);
        }
    }
}
