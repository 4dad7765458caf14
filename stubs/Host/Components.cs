// The short host program (bmhost): components' properties from Name=Value pairs, and printing their persisted ones.
using System.Collections;
using System.Globalization;
using System.IO;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>Name=Value pairs by name.</summary>
    private static Dictionary<string, string> Pairs(IEnumerable<string> args)
    {
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args)
        {
            int i = arg.IndexOf('=');
            if (i <= 0)
                throw new ArgumentException("Expected Name=Value: " + arg);
            pairs[arg.Substring(0, i)] = arg.Substring(i + 1);
        }
        return pairs;
    }

    /// <summary>Sets the component's properties from the pairs: lists from comma-separated values, enums by name, bytes from base64.</summary>
    private static void SetProperties(object component, IReadOnlyDictionary<string, string> pairs)
    {
        foreach (var pair in pairs)
        {
            var p = component.GetType().GetProperty(pair.Key) ?? throw new ArgumentException($"{component.GetType().Name} has no property {pair.Key}.");
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            p.SetValue(component, type == typeof(string[]) ? pair.Value.Split(',')
                : type == typeof(int[]) ? pair.Value.Split(',').Select(int.Parse).ToArray()
                : type.IsEnum ? Enum.Parse(type, pair.Value, true)
                : type == typeof(byte[]) ? Convert.FromBase64String(pair.Value)
                : Convert.ChangeType(pair.Value, type, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Prints the component's [Persistent] properties as Name=Value, lists comma-separated.</summary>
    private static void PrintPersistentProperties(object component, TextWriter output)
    {
        foreach (var p in component.GetType().GetPersistentProperties(true).OrderBy(p => p.Name))
        {
            var value = p.GetValue(component);
            output.WriteLine(p.Name + "=" + (value is IEnumerable list and not string ? string.Join(",", list.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
    }
}
