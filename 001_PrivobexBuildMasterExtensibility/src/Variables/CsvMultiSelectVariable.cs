/*
 * Defines a tags variable, whose persisted list of allowed tags and creation flag are used by its
 * setter. The setter joins the selected tags into one comma-separated string.
 */
using System.ComponentModel;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Variable that outputs a comma-separated value based on a multi-select tag list.
    /// </summary>
    [DisplayName("CSV Tags Variable")]
    [Description("Variable that allows multiple tags to be selected that results in a CSV string when evaluated.")]
    [CustomSetter(typeof(CsvMultiSelectVariableSetter))]
    [CustomEditor(typeof(CsvMultiSelectVariableEditor))]
    public sealed class CsvMultiSelectVariable : VariableBase
    {
        /// <summary>
        /// The tag choices offered by the setter; the editor fills it with one entry per entered
        /// line.
        /// </summary>
        [Persistent]
        public string[] Tags { get; set; }
        /// <summary>
        /// When true, the setter's tag box also accepts values that are not in Tags.
        /// </summary>
        [Persistent]
        public bool AllowTagCreation { get; set; }
    }
}
