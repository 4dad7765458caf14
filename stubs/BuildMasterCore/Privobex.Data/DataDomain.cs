// Plain stand-in of the host's data library (Privobex.Data): the names of a domain's codes.
using System.Reflection;

namespace Privobex.Data
{
    /// <summary>A domain is a class of string constants; the name of a code is the name of its constant.</summary>
    public static partial class DataDomain<TDomain>
    {
        public static string GetName(string code) => typeof(TDomain).GetFields(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(f => f.IsLiteral && f.FieldType == typeof(string) && string.Equals((string)f.GetValue(null), code, StringComparison.OrdinalIgnoreCase))?.Name;
    }
}
