// Plain stand-in of the host's SDK (Privobex.Extensibility.VariableTemplates): list variable types whose values are
// computed when the variable is set.
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>What the list of values is computed in.</summary>
    public partial class VariableTemplateContext
    {
    }

    public abstract partial class DynamicListVariableType
    {
        public abstract Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context);
        public abstract RichDescription GetDescription();
        /// <summary>How a chosen value is shown; null shows it as text.</summary>
        public virtual ISimpleControl CreateRenderer(RuntimeValue value, VariableTemplateContext context) => null;
    }
}
