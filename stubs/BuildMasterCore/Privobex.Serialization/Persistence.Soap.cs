// Plain stand-in of the host's serialization (Privobex.Serialization): values that are no plain text in persisted object
// XML, and objects as base64 text. Not the real server. A value that is no IConvertible goes into a child element named
// after the property: the custom serializer's output, a slim-serializable object's persisted XML, or else base64 text.
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    public static partial class Persistence
    {
        public static string SerializeToBase64String(object obj)
        {
            using var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            return Convert.ToBase64String(stream.ToArray());
        }

        public static object DeserializeFromBase64String(string base64)
        {
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            return new BinaryFormatter().Deserialize(stream);
        }

        private static ICustomPersistentSerializer CustomSerializer(PropertyInfo property) =>
            property.GetCustomAttribute<PersistentAttribute>(true)?.CustomSerializer is { } t ? (ICustomPersistentSerializer)Activator.CreateInstance(t, true) : null;

        private static XObject ToPersisted(PropertyInfo property, object value)
        {
            if (CustomSerializer(property) is { } serializer)
                return new XElement(property.Name, serializer.Serialize(value));
            if (value is byte[] bytes)
                return new XAttribute(property.Name, Convert.ToBase64String(bytes));
            if (value is IConvertible)
                return new XAttribute(property.Name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            if (value.GetType().IsDefined(typeof(SlimSerializableAttribute), true))
                return new XElement(property.Name, XElement.Parse(SerializeToPersistedObjectXml(value)));
            return new XElement(property.Name, SerializeToBase64String(value));
        }

        private static object FromPersisted(PropertyInfo property, XElement element)
        {
            if (CustomSerializer(property) is { } serializer)
                return serializer.Deserialize(element);
            return element.Elements().FirstOrDefault() is { } persisted ? DeserializeFromPersistedObjectXml(persisted.ToString()) : DeserializeFromBase64String(element.Value);
        }
    }
}
