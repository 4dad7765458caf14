// Plain stand-in of the host's helper library (Privobex): not the real server.
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex
{
    /// <summary>Small helpers the components call.</summary>
    public static partial class AH
    {
        public static string CoalesceString(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v));
        public static T NullIf<T>(T value, T nullValue) where T : class => EqualityComparer<T>.Default.Equals(value, nullValue) ? null : value;
        public static int? ParseInt(this string s) => int.TryParse(s, out int i) ? i : null;

        public static string Unprotect(SecureString value)
        {
            if (value == null)
                return null;
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }
    }

    public static partial class Util
    {
        public static string CoalesceStr(params string[] values) => AH.CoalesceString(values);
    }

    public static partial class PrivobexLib
    {
        public static readonly Encoding UTF8Encoding = new UTF8Encoding(false);
    }

    /// <summary>A regular expression built on first use.</summary>
    public sealed partial class LazyRegex
    {
        private readonly Lazy<Regex> regex;
        public LazyRegex(string pattern, RegexOptions options = RegexOptions.None) => this.regex = new Lazy<Regex>(() => new Regex(pattern, options));
        public Match Match(string input) => this.regex.Value.Match(input);
    }
}

namespace Privobex.IO
{
    public static partial class PathEx
    {
        /// <summary>Appends the separator the path already uses ('/' when it has none); null stays null.</summary>
        public static string EnsureTrailingDirectorySeparator(string path)
        {
            if (path == null)
                return null;
            char sep = path.IndexOf('\\') >= 0 && path.IndexOf('/') < 0 ? '\\' : '/';
            return path.EndsWith("/") || path.EndsWith("\\") ? path : path + sep;
        }
    }
}

namespace Privobex.Data
{
    /// <summary>A Y/N column value, convertible to and from bool and "Y"/"N".</summary>
    public readonly struct YNIndicator
    {
        private readonly bool value;
        private YNIndicator(bool value) => this.value = value;
        public static readonly YNIndicator Yes = new(true), No = new(false);
        public static implicit operator bool(YNIndicator yn) => yn.value;
        public static implicit operator YNIndicator(bool value) => new(value);
        public static explicit operator YNIndicator(string value) => new(string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase));
        public override string ToString() => this.value ? "Y" : "N";
    }
}
