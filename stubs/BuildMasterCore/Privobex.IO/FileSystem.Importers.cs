// Plain stand-in of the host's file helpers (Privobex.BuildMaster.Files, Privobex.Util.Files, Privobex.Agents): a
// folder listed through an agent's file operations, and file masks matched against it. Not the real server.
using System.IO;
using Privobex.BuildMaster.Files;
using Privobex.IO;

namespace Privobex.BuildMaster.Files
{
    [Serializable]
    public partial class FileEntryInfo : SystemEntryInfo
    {
    }
}

namespace Privobex
{
    public static partial class Util
    {
        public static partial class Files
        {
            public static partial class Comparison
            {
                /// <summary>The files and folders below the entry (not the entry itself) whose path relative to the base
                /// directory matches one of the masks (* within a level, ** across levels).</summary>
                public static SystemEntryInfo[] GetMatches(string baseDirectory, DirectoryEntryInfo entry, string[] fileMasks)
                {
                    var mask = new MaskingContext(fileMasks, null);
                    return entry.Flatten()
                        .SelectMany(d => (d == entry ? new SystemEntryInfo[0] : new SystemEntryInfo[] { d }).Concat(d.Files ?? new ExtendedFileEntryInfo[0]))
                        .Where(e => mask.IsMatch(e.Path.Substring(baseDirectory.TrimEnd('/', '\\').Length).TrimStart('/', '\\')))
                        .ToArray();
                }
            }
        }
    }
}

namespace Privobex.Agents
{
    public static partial class FileOperationsExecuter
    {
        public static Stream OpenFile(this IFileOperationsExecuter fileOps, string path, FileMode mode, FileAccess access) => fileOps.OpenFileAsync(path, mode, access).GetAwaiter().GetResult();

        /// <summary>The folder as an entry tree, listed through the agent: its files and folders, and deeper levels when
        /// the command recurses; paths start at the folder's path as given (or at its name without IncludeRootPath).</summary>
        public static GetDirectoryEntryResult GetDirectoryEntry(this IFileOperationsExecuter fileOps, GetDirectoryEntryCommand command)
        {
            var name = fileOps.GetDirectoryInfoAsync(command.Path).GetAwaiter().GetResult().Name;
            return new GetDirectoryEntryResult { Entry = Entry(fileOps, command.Path, name, command.IncludeRootPath ? command.Path : name, command.Recurse, true) };
        }

        private static DirectoryEntryInfo Entry(IFileOperationsExecuter fileOps, string fullPath, string name, string path, bool recurse, bool listed)
        {
            var infos = listed ? fileOps.GetFileSystemInfosAsync(fullPath, new MaskingContext(new[] { "*" }, null)).GetAwaiter().GetResult() : null;
            return new DirectoryEntryInfo
            {
                Name = name,
                Path = path,
                Files = infos?.OfType<SlimFileInfo>().Select(f => new ExtendedFileEntryInfo(f.Name, fileOps.CombinePath(path, f.Name), f.Size, f.LastWriteTimeUtc, f.Attributes)).ToArray(),
                SubDirectories = infos?.OfType<SlimDirectoryInfo>().Select(d => Entry(fileOps, fileOps.CombinePath(fullPath, d.Name), d.Name, fileOps.CombinePath(path, d.Name), recurse, recurse)).ToArray()
            };
        }
    }
}
