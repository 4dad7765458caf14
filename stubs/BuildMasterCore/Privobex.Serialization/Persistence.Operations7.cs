// Plain stand-in of the host's serialization (Privobex.Serialization): a persisted string array is an element with one
// child element per item.
using System.Xml.Linq;

namespace Privobex.Serialization
{
    public static partial class Persistence
    {
        /// <summary>The items of a persisted string array; null for no text.</summary>
        public static string[] DeserializeToStringArray(this string xml) => string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml).Elements().Select(e => e.Value).ToArray();
    }
}
