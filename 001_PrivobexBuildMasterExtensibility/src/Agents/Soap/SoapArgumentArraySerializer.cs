/*
 * Converts an object array into a list of Item elements and back again. Each element is tagged
 * with how its value was stored, so Deserialize can choose the matching reader. A null keeps only
 * a marker, a type carrying SlimSerializableAttribute is embedded as persisted-object XML, and any
 * other value becomes a Base64 string. Element order matches array order, so positions survive the
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using System.Xml.Serialization;
using System.Xml.Linq;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    internal sealed class SoapArgumentArraySerializer : ICustomPersistentSerializer
    {
        public object Serialize(object instance)
        {
            var serializedItems = new List<XElement>();
            // The instance must be an object[], because any other type fails this cast with
            // InvalidCastException.
            foreach (var obj in (object[])instance)
            {
                if (obj == null)
                {
                    serializedItems.Add(new XElement("Item", new XAttribute("Type", "Null")));
                }
                else if (obj.GetType().GetCustomAttribute<SlimSerializableAttribute>() != null)
                {
                    // Parsing the persisted XML nests it as a child element, and Deserialize reads
                    // it back as the Item's first child.
                    serializedItems.Add(new XElement("Item", new XAttribute("Type", "Extensible"), XElement.Parse(Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(obj))));
                }
                else
                {
                    serializedItems.Add(new XElement("Item", new XAttribute("Type", "Base64"), Privobex.Serialization.Persistence.SerializeToBase64String(obj)));
                }
            }

            return serializedItems;
        }
        public object Deserialize(XElement element)
        {
            var output = new List<object>();
            foreach (var item in element.Elements("Item"))
            {
                var typeName = (string)item.Attribute("Type");
                if (typeName == "Null")
                {
                    output.Add(null);
                }
                else if (typeName == "Extensible")
                {
                    output.Add(Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml(item.Elements().First().ToString()));
                }
                else if (typeName == "Base64")
                {
                    output.Add(Privobex.Serialization.Persistence.DeserializeFromBase64String((string)item));
                }
                else
                {
                    // This is reached for an unknown Type value, and also when the attribute is
                    // missing, because the cast then yields null.
                    throw new ArgumentException();
                }
            }

            return output.ToArray();
        }
    }
}
