using System.ComponentModel;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Forces that value to be a numeric data type.
    /// </summary>
    [DisplayName("Numeric Variable")]
    [Description("Variable that allows entry of any numeric value.")]
    [CustomSetter(typeof(NumericVariableSetter))]
    public sealed class NumericVariable : VariableBase
    {
    }
}
