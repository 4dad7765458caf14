// Plain stand-in of the host's serialization (Privobex.Serialization): persisted object XML and the slim serializer's
// attributes. Not the real server. A persisted object is one element named after the type's full name, with an Assembly
// attribute and one attribute per persistent property that has a value.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>A type the slim serializer may write and read.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class SlimSerializableAttribute : Attribute
    {
    }

    public static partial class SlimActivator
    {
        public static object CreateInstance(Type type) => Activator.CreateInstance(type);
        public static object CreateInstance(Type type, bool nonPublic) => Activator.CreateInstance(type, nonPublic);
    }

    public static partial class Persistence
    {
        public static string SerializeToPersistedObjectXml(object obj)
        {
            var type = obj.GetType();
            return new XElement(
                XmlConvert.EncodeLocalName(type.FullName),
                new XAttribute("Assembly", type.Assembly.GetName().Name),
                type.GetPersistentProperties(true)
                    .Select(p => (p.Name, Value: p.GetValue(obj)))
                    .Where(p => p.Value != null)
                    .Select(p => new XAttribute(p.Name, Convert.ToString(p.Value, CultureInfo.InvariantCulture)))
            ).ToString(SaveOptions.DisableFormatting);
        }

        public static object DeserializeFromPersistedObjectXml(string xml)
        {
            var element = XElement.Parse(xml);
            string typeName = XmlConvert.DecodeName(element.Name.LocalName), assemblyName = (string)element.Attribute("Assembly");
            var type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)?.GetType(typeName)
                ?? Type.GetType(typeName + ", " + assemblyName, true);
            var obj = Activator.CreateInstance(type);
            foreach (var p in type.GetPersistentProperties(true))
            {
                // A property with a custom serializer is saved as the content of an element of its name.
                if (p.GetCustomAttributes(typeof(PersistentAttribute), true).Cast<PersistentAttribute>().First().CustomSerializer is Type serializer)
                {
                    p.SetValue(obj, ((ICustomPersistentSerializer)Activator.CreateInstance(serializer)).Deserialize(element.Element(p.Name)));
                    continue;
                }
                var value = (string)element.Attribute(p.Name);
                if (value == null)
                    continue;
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(obj, t.IsEnum ? Enum.Parse(t, value) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
            }
            // Saved values of properties the type no longer has.
            var missing = element.Attributes().Where(a => a.Name != "Assembly" && type.GetProperty(a.Name.LocalName) == null).ToDictionary(a => a.Name.LocalName, a => a.Value);
            if (obj is IMissingPersistentPropertyHandler handler && missing.Count > 0)
                handler.OnDeserializedMissingProperties(missing);
            return obj;
        }
    }
}
