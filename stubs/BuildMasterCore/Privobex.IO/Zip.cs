// Plain stand-in of the host's file helpers (Privobex.IO): zip entries as directories and with '/' separators.
using System.IO.Compression;

namespace Privobex.IO
{
    public static partial class ZipEntryExtensions
    {
        public static bool IsDirectory(this ZipArchiveEntry entry) => entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
        public static string NormalizedFullName(this ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');
    }
}
