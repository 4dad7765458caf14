/*
 * Defines a text variable whose input is checked against a persisted regular expression. The
 * expression is written by the editor and applied by the setter.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    [DisplayName("Regular Expression Variable")]
    [Description("Variable that allows entry of any text that will be validated against a regular expression.")]
    [CustomSetter(typeof(RegExVariableSetter))]
    [CustomEditor(typeof(RegExVariableEditor))]
    public sealed class RegExVariable : VariableBase
    {
        /// <summary>
        /// The pattern text as entered, passed unchanged to the setter's ValidationExpression.
        /// </summary>
        [Persistent]
        public string RegexString { get; set; }
    }
}
