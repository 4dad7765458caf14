/*
 * Builds a zip file from a directory tree. It lists the tree recursively with
 * Util.Files.GetDirectoryEntry and walks every flattened directory. It adds an explicit entry for
 * each empty subdirectory and an entry for each file, and stores common already-compressed formats
 * without compression. Entry names are paths relative to the root and use forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Privobex.BuildMaster.Files;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Creates a zip archive from a directory.
    /// </summary>
    internal static class Zipper
    {
        /// <summary>
        /// File extensions stored without compression, matched without regard to case and without
        /// the leading dot.
        /// </summary>
        private static readonly HashSet<string> StoreExtensions = new HashSet<string>(
            new[] { "zip", "gz", "jpg", "png", "bz2", "7z", "rar", "tgz", "mp3", "mp4", "mov" },
            StringComparer.OrdinalIgnoreCase
        );
        /// <summary>
        /// Creates a zip archive from a directory.
        /// </summary>
        /// <param name="zipFileName">Path of zip archive to create.</param>
        /// <param name="sourceDirectory">Path of source directory to archive.</param>
        public static void CreateZip(string zipFileName, string sourceDirectory)
        {
            var entry = Util.Files.GetDirectoryEntry(new GetDirectoryEntryCommand { IncludeRootPath = false, Path = sourceDirectory, Recurse = true }).Entry;

            // FileMode.Create replaces any existing archive, and FileShare.None blocks other
            // access while the archive is written.
            using (var zip = FileEx.Open(zipFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                foreach (var dir in entry.Flatten())
                {
                    // The directory has neither files nor subdirectories. The root is skipped, so
                    // an empty source gives an archive with no entries.
                    if ((dir.Files == null || dir.Files.Length == 0) && (dir.SubDirectories == null || dir.SubDirectories.Length == 0))
                    {
                        if (dir.Path != entry.Path)
                        {
                            // A trailing slash marks the entry as a directory.
                            archive.CreateEntry(GetZipEntryPath(entry, dir).TrimEnd('/') + "/");
                        }
                    }
                    else if (dir.Files != null && dir.Files.Length > 0)
                    {
                        foreach (var file in dir.Files)
                        {
                            using (var source = FileEx.Open(GetFullEntryPath(entry, file, sourceDirectory), FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                var ext = file as ExtendedFileEntryInfo;
                                var level = CompressionLevel.Optimal;
                                var extPos = file.Name.LastIndexOf('.');
                                // Requires at least one character before and after the dot, so
                                // ".gitignore" and "a." keep Optimal. For example, "pic.JPG"
                                // yields "JPG", which matches the set and selects NoCompression.
                                if (extPos > 0 && extPos < file.Name.Length - 1)
                                {
                                    var extension = file.Name.Substring(extPos + 1);
                                    if (StoreExtensions.Contains(extension))
                                        level = CompressionLevel.NoCompression;
                                }
                                var zipFile = archive.CreateEntry(GetZipEntryPath(entry, file), level);
                                // The current UTC time is used when the entry is not an
                                // ExtendedFileEntryInfo or has no modified date.
                                zipFile.LastWriteTime = ext?.LastModifiedDate ?? DateTime.UtcNow;
                                using (var target = zipFile.Open())
                                    source.CopyTo(target);
                            }
                        }
                    }
                }
            }
        }

        private static string GetFullEntryPath(DirectoryEntryInfo rootEntry, SystemEntryInfo entry, string sourceDirectory)
        {
            // Strips the root entry's Name and one separator from the entry path. For example,
            // root Name "src" and entry Path "src\a\b.txt" give "a\b.txt", which is then joined to
            // sourceDirectory. This relies on every entry path starting with the root name.
            return PathEx.Combine(sourceDirectory, entry.Path.Substring(rootEntry.Name.Length + 1));
        }
        private static string GetZipEntryPath(DirectoryEntryInfo rootEntry, SystemEntryInfo entry)
        {
            // The same prefix is stripped, and backslashes become the forward slashes zip entry
            // names use.
            var path = entry.Path.Substring(rootEntry.Name.Length + 1).Replace('\\', '/');

            // Directory entries get a trailing slash, which the empty-directory branch then trims
            // and adds back.
            if (entry is DirectoryEntryInfo && !path.EndsWith("/"))
                path += "/";

            return path;
        }
    }
}
