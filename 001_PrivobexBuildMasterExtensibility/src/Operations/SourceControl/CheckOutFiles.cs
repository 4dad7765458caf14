using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Plans;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Operations.SourceControl
{
    /// <summary>
    /// Editor for operation arguments that hold a source control path.
    /// </summary>
    public sealed class SourceControlPathEditor : OperationArgumentEditor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SourceControlPathEditor"/> class.
        /// </summary>
        /// <param name="prop">The underlying property for the argument.</param>
        public SourceControlPathEditor(PropertyInfo prop)
            : base(prop)
        {
        }

        /// <summary>
        /// Returns the control used to edit the argument.
        /// </summary>
        /// <returns>
        /// A text input bound to the argument and to the source control path browser.
        /// </returns>
        protected override ISimpleControl BuildEditorHtml()
        {
            // The data-bind value joins two bindings in one attribute: planargvalue ties the box
            // to the argument named after the property, and scmbrowser receives the fixed text
            // "ProviderName". For a property named SourcePath the result is "planargvalue:
            // SourcePath, scmbrowser: ProviderName". Renaming the property changes the bound
            // argument name.
            return new Element("input", new ElementAttribute("type", "text"))
            {
                Attributes =
                {
                    ["data-bind"] = string.Format("planargvalue: {0}, scmbrowser: {1}", this.Property.Name, "ProviderName")
                }
            };
        }

        /// <summary>
        /// Renders an input element used for entering an SCM path.
        /// </summary>
        public sealed class SourceControlPicker : Element
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SourceControlPicker"/> class.
            /// </summary>
            public SourceControlPicker() : base("input")
            {
            }
        }
    }

    /// <summary>
    /// Provides suggestions for source control providers.
    /// </summary>
    public sealed class SourceControlProviderNameSuggestionProvider : ISuggestionProvider
    {
        /// <summary>
        /// Implemented explicitly, so the method is reached only through the interface.
        /// </summary>
        Task<IEnumerable<string>> ISuggestionProvider.GetSuggestionsAsync(IComponentConfiguration config)
        {
            // Lists every configured source control provider by name. The two null filters are
            // passed through unchanged, so the only restriction shown is the provider type. An
            // empty provider list gives no suggestions.
            return Task.FromResult(DB.Providers_GetProviders(ProviderTypes.SourceControl, null, null).Select(p => p.Provider_Name));
        }
    }
}
