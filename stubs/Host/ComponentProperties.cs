// The short host program (bmhost): sets a component's properties from Name=Value pairs, as the server sets them from
// the saved configuration.
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>Name=Value: the value converted to the property's type; for a byte[] property, the bytes of the file it names.</summary>
    private static void SetProperties(object component, IEnumerable<string> pairs)
    {
        foreach (var pair in pairs)
        {
            int eq = pair.IndexOf('=');
            var property = component.GetType().GetProperty(pair.Substring(0, eq), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"{component.GetType().Name} has no property {pair.Substring(0, eq)}.");
            string text = pair.Substring(eq + 1);
            property.SetValue(component, property.PropertyType == typeof(byte[])
                ? File.ReadAllBytes(text)
                : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
        }
    }
}
