// Plain stand-in of the host's file helpers (Privobex.IO, Privobex.BuildMaster.Files, Privobex.Util.Files):
// not the real server. They work on this machine's file system.
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Files;

namespace Privobex.IO
{
    public static partial class PathEx
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
        public static string Combine(string path1, string path2, string path3) => Path.Combine(path1, path2, path3);
        public static string Combine(char separator, string path1, string path2) => path1.TrimEnd('/', '\\') + separator + path2.TrimStart('/', '\\');
        public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }

    public static partial class DirectoryEx
    {
        public static void Create(string path) => Directory.CreateDirectory(path);
        public static bool Exists(string path) => Directory.Exists(path);
        public static void Move(string sourceDirName, string destDirName) => Directory.Move(sourceDirName, destDirName);

        public static void Delete(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>Leaves the directory empty (creating it if it does not exist).</summary>
        public static void Clear(string path)
        {
            Delete(path);
            Directory.CreateDirectory(path);
        }

        public static SlimDirectoryInfo GetInfo(string path) => new(new DirectoryInfo(path));

        /// <summary>The entries under the directory whose path relative to it matches the mask (deeper levels only when the mask recurses).</summary>
        public static IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask)
        {
            var root = new DirectoryInfo(path);
            return root.EnumerateFileSystemInfos("*", mask.Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(i => mask.IsMatch(i.FullName.Substring(root.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1)))
                .Select(i => i is FileInfo f ? (SlimFileSystemInfo)new SlimFileInfo(f) : new SlimDirectoryInfo((DirectoryInfo)i))
                .ToList();
        }
    }

    public static partial class FileEx
    {
        public static void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
        public static void Delete(string path) => File.Delete(path);
        public static bool Exists(string path) => File.Exists(path);
        public static FileAttributes GetAttributes(string path) => File.GetAttributes(path);
        public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);
        public static SlimFileInfo GetInfo(string path) => new(new FileInfo(path));
        public static Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => new FileStream(path, mode, access, share);
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) => File.SetLastWriteTimeUtc(path, lastWriteTime.Kind == DateTimeKind.Local ? lastWriteTime.ToUniversalTime() : lastWriteTime);

        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName))
                File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    [Serializable]
    public abstract partial class SlimFileSystemInfo
    {
        protected SlimFileSystemInfo(FileSystemInfo info)
        {
            this.Name = info.Name;
            this.FullName = info.FullName;
            this.LastWriteTimeUtc = info.LastWriteTimeUtc;
            this.Attributes = info.Attributes;
        }
        public string Name { get; }
        public string FullName { get; }
        public DateTime LastWriteTimeUtc { get; }
        public FileAttributes Attributes { get; }
    }

    [Serializable]
    public sealed partial class SlimFileInfo : SlimFileSystemInfo
    {
        public SlimFileInfo(FileInfo info) : base(info) => this.Size = info.Length;
        public long Size { get; }
    }

    [Serializable]
    public sealed partial class SlimDirectoryInfo : SlimFileSystemInfo
    {
        public SlimDirectoryInfo(DirectoryInfo info) : base(info)
        {
        }
    }

    /// <summary>Include and exclude masks over paths relative to a directory: * within a level, ** across levels, ? one character.</summary>
    [Serializable]
    public sealed partial class MaskingContext
    {
        public static readonly MaskingContext IncludeAll = new(new[] { "**" }, null);

        public MaskingContext(IEnumerable<string> includes, IEnumerable<string> excludes)
        {
            this.Includes = includes?.ToArray() ?? new string[0];
            this.Excludes = excludes?.ToArray() ?? new string[0];
        }

        public string[] Includes { get; }
        public string[] Excludes { get; }
        public bool Recurse => this.Includes.Any(i => i.Contains("**") || i.Contains('/') || i.Contains('\\'));

        public bool IsMatch(string relativePath)
        {
            var path = relativePath.Replace('\\', '/');
            return this.Includes.Any(m => Matches(m, path)) && !this.Excludes.Any(m => Matches(m, path));
        }

        private static bool Matches(string mask, string path)
        {
            var pattern = Regex.Escape(mask.Replace('\\', '/')).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
            return Regex.IsMatch(path, "^" + pattern + "$", RegexOptions.IgnoreCase);
        }
    }

    [Flags]
    public enum FileCreationOptions
    {
        None = 0,
        Overwrite = 1,
        OverwriteReadOnly = 2
    }
}

namespace Privobex.BuildMaster.Files
{
    public sealed partial class GetDirectoryEntryCommand
    {
        public string Path { get; set; }
        public bool Recurse { get; set; }
        /// <summary>When false, entry paths start at the directory's own name instead of its full path.</summary>
        public bool IncludeRootPath { get; set; }
    }

    [Serializable]
    public sealed partial class GetDirectoryEntryResult
    {
        public DirectoryEntryInfo Entry { get; set; }
    }

    [Serializable]
    public abstract partial class SystemEntryInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    [Serializable]
    public sealed partial class DirectoryEntryInfo : SystemEntryInfo
    {
        public DirectoryEntryInfo[] SubDirectories { get; set; }
        public ExtendedFileEntryInfo[] Files { get; set; }

        /// <summary>This directory and every directory below it.</summary>
        public IEnumerable<DirectoryEntryInfo> Flatten() => new[] { this }.Concat((this.SubDirectories ?? new DirectoryEntryInfo[0]).SelectMany(d => d.Flatten()));
    }

    [Serializable]
    public sealed partial class ExtendedFileEntryInfo : FileEntryInfo
    {
        public ExtendedFileEntryInfo(string name, string path, long size, DateTime lastModifiedDate, FileAttributes attributes)
        {
            this.Name = name;
            this.Path = path;
            this.Size = size;
            this.LastModifiedDate = lastModifiedDate;
            this.Attributes = attributes;
        }
        public long Size { get; }
        public DateTime LastModifiedDate { get; }
        public FileAttributes Attributes { get; }
    }
}

namespace Privobex
{
    public static partial class Util
    {
        public static partial class Files
        {
            public static GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command)
            {
                var dir = new DirectoryInfo(command.Path);
                if (!dir.Exists)
                    throw new DirectoryNotFoundException("Directory not found: " + command.Path);
                return new GetDirectoryEntryResult { Entry = Entry(dir, command.IncludeRootPath ? dir.FullName : dir.Name, command.Recurse, true) };
            }

            private static DirectoryEntryInfo Entry(DirectoryInfo dir, string path, bool recurse, bool listed) => new()
            {
                Name = dir.Name,
                Path = path,
                Files = listed ? dir.GetFiles().Select(f => new ExtendedFileEntryInfo(f.Name, Path.Combine(path, f.Name), f.Length, f.LastWriteTimeUtc, f.Attributes)).ToArray() : null,
                SubDirectories = listed ? dir.GetDirectories().Select(d => Entry(d, Path.Combine(path, d.Name), recurse, recurse)).ToArray() : null
            };

            public static ExtendedFileEntryInfo GetFileEntry(string path)
            {
                var f = new FileInfo(path);
                return new ExtendedFileEntryInfo(f.Name, f.FullName, f.Length, f.LastWriteTimeUtc, f.Attributes);
            }

            /// <summary>Extracts the zip file into the directory; an existing file is an error unless overwrite is set.</summary>
            public static void ExtractZipFile(string fileName, string targetDirectory, bool overwrite)
            {
                using var zip = ZipFile.OpenRead(fileName);
                foreach (var entry in zip.Entries)
                {
                    var path = Path.GetFullPath(Path.Combine(targetDirectory, entry.FullName));
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, overwrite);
                }
            }

            /// <summary>As above; with OverwriteReadOnly, read-only files that the zip replaces are made writable first.</summary>
            public static void ExtractZipFile(string fileName, string targetDirectory, Privobex.IO.FileCreationOptions options)
            {
                if (options.HasFlag(Privobex.IO.FileCreationOptions.OverwriteReadOnly))
                {
                    using var zip = ZipFile.OpenRead(fileName);
                    foreach (var file in zip.Entries.Select(e => new FileInfo(Path.Combine(targetDirectory, e.FullName))).Where(f => f.Exists && f.IsReadOnly))
                        file.IsReadOnly = false;
                }
                ExtractZipFile(fileName, targetDirectory, options.HasFlag(Privobex.IO.FileCreationOptions.Overwrite));
            }
        }
    }
}
