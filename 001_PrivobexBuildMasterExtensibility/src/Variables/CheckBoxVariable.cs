/*
 * Defines a checkbox variable, stored with the two strings that stand for the checked and
 * unchecked states and an optional label. The editor and setter named in its attributes read and
 * write these persisted properties.
 */
using System.ComponentModel;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Allows a Yes/No value to be chosen.
    /// </summary>
    [DisplayName("Checkbox Variable")]
    [Description("Variable that can represent a boolean value, such as true/false or yes/no.")]
    [CustomSetter(typeof(CheckBoxVariableSetter))]
    [CustomEditor(typeof(CheckBoxVariableEditor))]
    public sealed class CheckBoxVariable : VariableBase
    {
        /// <summary>
        /// Shown as the checkbox's label by the setter.
        /// </summary>
        [Persistent]
        public string DescriptionText { get; set; }
        /// <summary>
        /// Returned as the variable's value when the box is ticked; a default value must match it
        /// exactly to start ticked.
        /// </summary>
        [Persistent]
        public string CheckedValue { get; set; }
        /// <summary>
        /// Returned as the variable's value when the box is not ticked.
        /// </summary>
        [Persistent]
        public string UncheckedValue { get; set; }
    }
}
