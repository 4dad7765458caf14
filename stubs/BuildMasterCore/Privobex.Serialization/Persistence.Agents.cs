// Plain stand-in of the host's serialization (Privobex.Serialization): persisted object XML and the slim serializer's
// attributes. Not the real server. A persisted object is one element named after the type's full name, with an Assembly
// attribute and one attribute per persistent property that has a value (bytes in base64; other values: Persistence.Soap.cs).
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>A type (or a property of it) the slim serializer may write and read.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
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
                    .Select(p => (Property: p, Value: p.GetValue(obj)))
                    .Where(p => p.Value != null)
                    .Select(p => ToPersisted(p.Property, p.Value))
            ).ToString(SaveOptions.DisableFormatting);
        }

        public static object DeserializeFromPersistedObjectXml(this string xml)
        {
            var element = XElement.Parse(xml);
            string typeName = XmlConvert.DecodeName(element.Name.LocalName), assemblyName = (string)element.Attribute("Assembly");
            var type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)?.GetType(typeName)
                ?? Type.GetType(typeName + ", " + assemblyName, true);
            var obj = Activator.CreateInstance(type);
            foreach (var p in type.GetPersistentProperties(true))
            {
                if (element.Element(p.Name) is { } complex)
                {
                    p.SetValue(obj, FromPersisted(p, complex));
                    continue;
                }
                var value = (string)element.Attribute(p.Name);
                if (value == null)
                    continue;
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(obj, t.IsEnum ? Enum.Parse(t, value) : t == typeof(byte[]) ? Convert.FromBase64String(value) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
            }
            // Saved values of properties the type no longer has.
            var missing = element.Attributes().Where(a => a.Name != "Assembly" && type.GetProperty(a.Name.LocalName) == null).ToDictionary(a => a.Name.LocalName, a => a.Value);
            if (obj is IMissingPersistentPropertyHandler handler && missing.Count > 0)
                handler.OnDeserializedMissingProperties(missing);
            return obj;
        }
    }
}
