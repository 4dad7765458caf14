// Plain stand-in of the host's file helpers (Privobex.IO, Privobex.BuildMaster.Files): the entries an agent builds from
// another machine's listing (paths with '/'). Not the real server.
using System.IO;

namespace Privobex.IO
{
    public static partial class PathEx
    {
        public static string GetFileName(string path) => path?.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
    }

    public sealed partial class MaskingContext
    {
        /// <summary>Every path matches: ** and no exclude.</summary>
        public bool MatchAll => this.Excludes.Length == 0 && this.Includes.Contains("**");
    }

    public abstract partial class SlimFileSystemInfo
    {
        protected SlimFileSystemInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
        {
            this.Name = PathEx.GetFileName(fullName.TrimEnd('/'));
            this.FullName = fullName;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
            this.Attributes = attributes;
        }
    }

    public sealed partial class SlimFileInfo
    {
        public SlimFileInfo(string fullName, DateTime lastWriteTimeUtc, long size, FileAttributes attributes) : base(fullName, lastWriteTimeUtc, attributes) => this.Size = size;
    }

    public sealed partial class SlimDirectoryInfo
    {
        public SlimDirectoryInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes) : base(fullName, lastWriteTimeUtc, attributes)
        {
        }
    }
}

namespace Privobex.BuildMaster.Files
{
    public sealed partial class GetDirectoryEntryResult
    {
        public GetDirectoryEntryResult()
        {
        }
        public GetDirectoryEntryResult(DirectoryEntryInfo entry, Exception[] exceptions)
        {
            this.Entry = entry;
            this.Exceptions = exceptions;
        }
        /// <summary>The errors of the directories that could not be listed.</summary>
        public Exception[] Exceptions { get; set; }
    }

    public sealed partial class DirectoryEntryInfo
    {
        public DirectoryEntryInfo()
        {
        }
        public DirectoryEntryInfo(string name, string path, DirectoryEntryInfo[] subDirectories, ExtendedFileEntryInfo[] files)
        {
            this.Name = name;
            this.Path = path;
            this.SubDirectories = subDirectories;
            this.Files = files;
        }

        /// <summary>This directory, its files, then each directory below it in the same way.</summary>
        public IEnumerable<SystemEntryInfo> FlattenWithFiles() => new SystemEntryInfo[] { this }
            .Concat(this.Files ?? new ExtendedFileEntryInfo[0])
            .Concat((this.SubDirectories ?? new DirectoryEntryInfo[0]).SelectMany(d => d.FlattenWithFiles()));
    }

    /// <summary>A directory listing built level by level: its files, and a builder for each subdirectory.</summary>
    public sealed partial class DirectoryEntryBuilder
    {
        private readonly List<(string Name, long Size, DateTime LastModified, FileAttributes Attributes)> files = new();

        public DirectoryEntryBuilder(string name)
        {
            this.Name = name;
            this.Directories = new DirectoryList();
        }

        public string Name { get; }
        public DirectoryList Directories { get; }

        public void AddFile(string name, long size, DateTime lastModified, FileAttributes attributes) => this.files.Add((name, size, lastModified, attributes));

        /// <summary>The entry with paths joined by the separator: this directory's path is its name under the parent path
        /// (its name alone when the parent is empty). With includeFiles false the files are left out.</summary>
        public DirectoryEntryInfo ToDirectoryEntryInfo(string separator, string parentPath, bool includeFiles)
        {
            var path = string.IsNullOrEmpty(parentPath) ? this.Name : parentPath.TrimEnd(separator[0]) + separator + this.Name;
            return new DirectoryEntryInfo(
                this.Name,
                path,
                this.Directories.Select(d => d.ToDirectoryEntryInfo(separator, path, includeFiles)).ToArray(),
                includeFiles ? this.files.Select(f => new ExtendedFileEntryInfo(f.Name, path.TrimEnd(separator[0]) + separator + f.Name, f.Size, f.LastModified, f.Attributes)).ToArray() : new ExtendedFileEntryInfo[0]);
        }

        public sealed partial class DirectoryList : List<DirectoryEntryBuilder>
        {
            /// <summary>Adds a subdirectory and gives its builder.</summary>
            public DirectoryEntryBuilder Add(string name)
            {
                var builder = new DirectoryEntryBuilder(name);
                this.Add(builder);
                return builder;
            }
        }
    }
}
