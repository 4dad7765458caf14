// Plain stand-in of the host's web library (Privobex.Web): editor and setter attributes, suggestion providers and the
// configuration of the component being edited.
using Privobex.Extensibility.SecureResources;

namespace Privobex.Web
{
    /// <summary>The control that sets the value of a variable of this type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class CustomSetterAttribute : Attribute
    {
        public CustomSetterAttribute(Type setterType) => this.SetterType = setterType;
        public Type SetterType { get; }
    }

    /// <summary>The provider of suggested values for a property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class SuggestableValueAttribute : Attribute
    {
        public SuggestableValueAttribute(Type suggestionProviderType) => this.SuggestionProviderType = suggestionProviderType;
        public Type SuggestionProviderType { get; }
    }

    public partial interface ISuggestionProvider
    {
        Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config);
    }

    /// <summary>The values of the component being edited, by property name, and what it is edited in.</summary>
    public partial interface IComponentConfiguration
    {
        string this[string propertyName] { get; }
        object EditorContext { get; }
    }

    /// <summary>The configuration the server hands to suggestion providers: the entered values, and the application of
    /// the editor's context.</summary>
    public sealed partial class ComponentConfiguration : IComponentConfiguration, IResourceResolutionContext
    {
        private readonly IReadOnlyDictionary<string, string> values;

        public ComponentConfiguration(IReadOnlyDictionary<string, string> values, object editorContext)
        {
            this.values = values;
            this.EditorContext = editorContext;
        }

        public string this[string propertyName] => this.values.TryGetValue(propertyName, out var v) ? v : null;
        public object EditorContext { get; }
        public int? ApplicationId => (this.EditorContext as IResourceResolutionContext)?.ApplicationId;
    }
}
