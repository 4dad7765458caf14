// Plain stand-in of the host's serialization (Privobex.Serialization): custom serializers of persistent properties, saved
// properties a component no longer has, and the values of a component that variables are expanded in. Not the real server.
using System.Xml.Linq;

namespace Privobex.Serialization
{
    public sealed partial class PersistentAttribute
    {
        /// <summary>An ICustomPersistentSerializer that writes the value as the content of an element named after the property.</summary>
        public Type CustomSerializer { get; set; }
    }

    public partial interface ICustomPersistentSerializer
    {
        object Serialize(object instance);
        object Deserialize(XElement element);
    }

    /// <summary>A component that takes the saved properties it has no property for (older names).</summary>
    public partial interface IMissingPersistentPropertyHandler
    {
        void OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties);
    }

    /// <summary>The ICustomVariableReplacer that gives the values of a property that variables are expanded in.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class CustomVariableReplacerAttribute : Attribute
    {
        public CustomVariableReplacerAttribute(Type replacerType) => this.ReplacerType = replacerType;
        public Type ReplacerType { get; }
    }

    public partial interface ICustomVariableReplacer
    {
        IEnumerable<VariableExpandingField> GetFieldsToExpand(object instance);
    }

    /// <summary>A value to expand variables in, and where the expanded value goes.</summary>
    public sealed partial class VariableExpandingField
    {
        public VariableExpandingField(string value, Action<string> setter)
        {
            this.Value = value;
            this.Setter = setter;
        }
        public string Value { get; }
        public Action<string> Setter { get; }
    }
}
