// Plain stand-in of the host's helper library (Privobex): the helpers legacy actions call. Not the real server.
namespace Privobex
{
    public static partial class AH
    {
        /// <summary>Null when the value is <paramref name="nullValue"/>.</summary>
        public static int? NullIf(this int? value, int nullValue) => value == nullValue ? null : value;
        /// <summary>The value, or the other one when it is null or empty.</summary>
        public static string CoalesceStr(this string value, string otherValue) => CoalesceString(value, otherValue);
    }

}

namespace Privobex.IO
{
    public static partial class PathEx
    {
    }
}

namespace Privobex.Documentation
{
    /// <summary>A directory (and file) in a description.</summary>
    public sealed partial class DirectoryHilite : Hilite
    {
        public DirectoryHilite(string directory, string fileName = null) : base(fileName == null ? directory : System.IO.Path.Combine(directory ?? string.Empty, fileName)) { }
    }
}
