// Plain stand-in of the host's file helpers (Privobex.IO): a file of this machine opened with file options.
using System.IO;

namespace Privobex.IO
{
    public static partial class FileEx
    {
        public static Stream Open(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) => new FileStream(path, mode, access, share, 4096, options);
    }
}
