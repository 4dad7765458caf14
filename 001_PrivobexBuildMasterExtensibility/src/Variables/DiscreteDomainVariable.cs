/*
 * Defines a dropdown variable whose persisted value list fills the setter's choices. The editor
 * lets a user enter that list one value per line.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    [DisplayName("Dropdown List Variable")]
    [Description("Variable that is constrained to a set of predefined values.")]
    [CustomSetter(typeof(DiscreteDomainVariableSetter))]
    [CustomEditor(typeof(DiscreteDomainVariableEditor))]
    public sealed class DiscreteDomainVariable : VariableBase
    {
        /// <summary>
        /// Null is tolerated by both the editor and the setter, which treat it as an empty list.
        /// </summary>
        [Persistent]
        public string[] DiscreteDomain { get; set; }
    }
}
