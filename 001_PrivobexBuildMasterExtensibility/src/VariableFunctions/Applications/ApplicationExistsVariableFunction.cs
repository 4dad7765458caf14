using System.ComponentModel;
using System.Web;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Applications
{
    /// <summary>
    /// Returns true if the application with the specified name exists, optionally including inactive applications.
    /// </summary>
    [ScriptAlias("ApplicationExists")]
    [Description("Returns true if the application with the specified name exists, optionally including inactive applications.")]
    [Tag("applications")]
    public sealed class ApplicationExistsVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0)]
        [DisplayName("name")]
        [Description("The name of the application to look for.")]
        public string Name { get; set; }

        /// <summary>
        /// When false, this function will return false if the specified application exists but
        /// is inactive; otherwise, it will return true for inactive applications as well. The
        /// default value is false.
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
        [DisplayName("includeInactive")]
        [Description("When false, this function will return false if the specified application exists but is inactive; otherwise, it will return true for inactive applications as well. The default value is false.")]
        public bool IncludeInactive { get; set; }

        /// <summary>
        /// Unknown names return false whatever IncludeInactive says; an inactive application counts
        /// only when IncludeInactive is true.
        /// </summary>
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // Lookup goes by name through the application cache, so no database round trip is made
            // here.
            var app = ApplicationCache.GetApplication(this.Name);
            if (app == null) return false;

            // IncludeInactive is checked first, so the active flag is read only when inactive
            // applications are excluded.
            return IncludeInactive || app.Active_Indicator;
        }
    }
}
