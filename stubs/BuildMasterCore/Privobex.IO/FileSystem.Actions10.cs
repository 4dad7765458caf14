// Plain stand-in of the host's file helpers (Privobex.Util.Files, Privobex.IO): the entries of a zip file or a folder of
// this machine, a file copied from one agent to another, and two entry trees compared.
using System.IO;
using System.IO.Compression;
using Privobex.Agents;
using Privobex.BuildMaster.Files;

namespace Privobex.IO
{
    public sealed partial class MaskingContext
    {
        /// <summary>Every file and folder, at every level.</summary>
        public static MaskingContext Default => IncludeAll;
    }
}

namespace Privobex
{
    public static partial class Util
    {
        public static partial class Files
        {
            /// <summary>The folder of this machine as an entry tree (full paths); the errors of unreadable folders go to <paramref name="errors"/>.</summary>
            public static DirectoryEntryInfo GetDirectoryEntry(string path, out Exception[] errors, bool recurse)
            {
                errors = new Exception[0];
                return GetDirectoryEntry(new GetDirectoryEntryCommand { Path = path, IncludeRootPath = true, Recurse = recurse }).Entry;
            }

            /// <summary>The entries of the zip file as a tree whose root path is empty: "/dir/file" for the entry "dir/file".</summary>
            public static DirectoryEntryInfo GetZipEntryInfo(string zipFileName)
            {
                using var zip = ZipFile.OpenRead(zipFileName);
                var root = new DirectoryEntryInfo { Name = string.Empty, Path = string.Empty };
                var directories = new Dictionary<string, DirectoryEntryInfo> { [string.Empty] = root };
                DirectoryEntryInfo Directory(string path)
                {
                    if (directories.TryGetValue(path, out var d))
                        return d;
                    int slash = path.LastIndexOf('/');
                    var parent = Directory(path.Substring(0, slash));
                    d = directories[path] = new DirectoryEntryInfo { Name = path.Substring(slash + 1), Path = path };
                    parent.SubDirectories = (parent.SubDirectories ?? new DirectoryEntryInfo[0]).Append(d).ToArray();
                    return d;
                }

                foreach (var entry in zip.Entries)
                {
                    var path = "/" + entry.FullName.Replace('\\', '/').TrimEnd('/');
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory(path);
                        continue;
                    }
                    var parent = Directory(path.Substring(0, path.LastIndexOf('/')));
                    var file = new ExtendedFileEntryInfo(entry.Name, path, entry.Length, entry.LastWriteTime.UtcDateTime, FileAttributes.Normal);
                    parent.Files = (parent.Files ?? new ExtendedFileEntryInfo[0]).Append(file).ToArray();
                }
                return root;
            }

            /// <summary>Copies a file from one agent to another.</summary>
            public static void TransferFile(IFileOperationsExecuter sourceOps, string sourcePath, IFileOperationsExecuter targetOps, string targetPath)
            {
                using var source = FileOperationsExecuter.OpenFile(sourceOps, sourcePath, FileMode.Open, FileAccess.Read);
                using var target = FileOperationsExecuter.OpenFile(targetOps, targetPath, FileMode.Create, FileAccess.Write);
                source.CopyTo(target);
            }

            public static partial class Comparison
            {
                /// <summary>Compares the files below two roots by their paths relative to the roots, size and last-modified date.
                /// Fills (with the entries' paths): the files of the source that the target lacks or has otherwise, the files
                /// the target has unchanged (source paths), the files only the target has, and the folders only the target has
                /// (the topmost of them).</summary>
                public static void CompareDirectories(DirectoryEntryInfo source, DirectoryEntryInfo target, List<string> changedFiles, List<string> unchangedFiles, List<string> filesOnlyInTarget, List<string> directoriesOnlyInTarget)
                {
                    string Relative(DirectoryEntryInfo root, SystemEntryInfo entry) => entry.Path.Substring(root.Path.Length).Replace('\\', '/').TrimStart('/');
                    var targetFiles = target.Flatten().SelectMany(d => d.Files ?? new ExtendedFileEntryInfo[0]).ToDictionary(f => Relative(target, f));
                    var sourceFiles = source.Flatten().SelectMany(d => d.Files ?? new ExtendedFileEntryInfo[0]).ToDictionary(f => Relative(source, f));
                    var sourceDirectories = new HashSet<string>(source.Flatten().Select(d => Relative(source, d)));

                    foreach (var file in sourceFiles)
                    {
                        bool same = targetFiles.TryGetValue(file.Key, out var other) && other.Size == file.Value.Size && other.LastModifiedDate == file.Value.LastModifiedDate;
                        (same ? unchangedFiles : changedFiles).Add(file.Value.Path);
                    }
                    filesOnlyInTarget.AddRange(targetFiles.Where(f => !sourceFiles.ContainsKey(f.Key)).Select(f => f.Value.Path));
                    foreach (var directory in target.Flatten().Skip(1))
                    {
                        var relative = Relative(target, directory);
                        int slash = relative.LastIndexOf('/');
                        if (!sourceDirectories.Contains(relative) && (slash < 0 || sourceDirectories.Contains(relative.Substring(0, slash))))
                            directoriesOnlyInTarget.Add(directory.Path);
                    }
                }
            }
        }
    }
}
