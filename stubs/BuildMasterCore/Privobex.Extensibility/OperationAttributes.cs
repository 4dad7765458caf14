// Plain stand-in of the host's SDK (Privobex.Extensibility): the attributes and suggestion interfaces of component
// properties. Not the real server.
namespace Privobex.Extensibility
{
    /// <summary>The script namespace of a component: Namespace::Alias.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ScriptNamespaceAttribute : Attribute
    {
        public ScriptNamespaceAttribute(string name) => this.Name = name;
        public string Name { get; }
        public bool PreferUnqualified { get; set; }
    }

    /// <summary>A property that a script must set.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class RequiredAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class PlaceholderTextAttribute : Attribute
    {
        public PlaceholderTextAttribute(string text) => this.Text = text;
        public string Text { get; }
    }

    public enum FieldEditMode { Multiline, ServerDirectoryPath }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class FieldEditModeAttribute : Attribute
    {
        public FieldEditModeAttribute(FieldEditMode mode) => this.Mode = mode;
        public FieldEditMode Mode { get; }
    }

    /// <summary>The provider of the values an editor suggests for a property.</summary>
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

    /// <summary>A component's configuration as an editor has it.</summary>
    public partial interface IComponentConfiguration
    {
        Operations.OperationConfigurationValue this[string propertyName] { get; }
        object EditorContext { get; }
    }
}
