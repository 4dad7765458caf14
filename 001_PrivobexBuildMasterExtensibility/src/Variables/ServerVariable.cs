/*
 * Defines a server-list variable, whose persisted options are read by the setter. They control
 * whether server groups are listed and which environments servers are taken from.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    [DisplayName("Server List Variable")]
    [Description("Variable that represents a server or server group.")]
    [CustomSetter(typeof(ServerVariableSetter))]
    [CustomEditor(typeof(ServerVariableEditor))]
    public sealed class ServerVariable : VariableBase
    {
        /// <summary>
        /// When false, the setter lists only entries whose type code is Server.
        /// </summary>
        [Persistent]
        public bool IncludeServerGroups { get; set; }
        /// <summary>
        /// Environment names matched case-insensitively; null or empty means all environments.
        /// </summary>
        [Persistent]
        public string[] EnvironmentsFilter { get; set; }
    }
}
