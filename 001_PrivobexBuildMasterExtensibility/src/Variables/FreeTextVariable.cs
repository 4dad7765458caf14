/*
 * Defines a variable type with no custom setter or editor, which accepts any text.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    [DisplayName("Free Text Variable")]
    [Description("Variable that allows entry of any text.")]
    public sealed class FreeTextVariable : VariableBase
    {
    }
}
