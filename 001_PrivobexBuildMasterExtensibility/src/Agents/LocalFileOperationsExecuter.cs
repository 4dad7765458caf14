/*
 * Performs file operations directly on the machine it runs on, mostly by forwarding each call to
 * the PathEx, FileEx, DirectoryEx or Util.Files helpers. The relative root given to the
 * constructor only changes what GetBaseWorkingDirectory returns. FileCopyBatch is the one method
 * with its own logic: it pairs source and destination names by index, clears the read-only flag on
 * files it will overwrite and can create destination folders before copying.
 * RemoteFileOperationsExecuter calls the shared Instance inside the delegates it passes to its
 * remote executer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Files;
using Privobex.IO;
using Privobex.BuildMaster.Extensibility.Agents.Synchronous;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// IFileOperationsExecuter implementation that can be used by agents to execute file operations
    /// locally.
    /// </summary>
    [Serializable]
    internal sealed class LocalFileOperationsExecuter : IFileOperationsExecuter
    {
        /// <summary>
        /// Shared instance with no relative root, so its base working directory is the configured
        /// one unchanged.
        /// </summary>
        public static readonly LocalFileOperationsExecuter Instance = new LocalFileOperationsExecuter();

        /// <summary>
        /// Null or empty means the configured base working directory is used as is.
        /// </summary>
        private string relativeRoot;

        public LocalFileOperationsExecuter()
        {
        }
        public LocalFileOperationsExecuter(string relativeRoot)
        {
            this.relativeRoot = relativeRoot;
        }

        public char GetDirectorySeparator()
        {
            return Path.DirectorySeparatorChar;
        }
        public string GetNewLine()
        {
            return Environment.NewLine;
        }
        public string CombinePath(string path1, string path2)
        {
            return PathEx.Combine(path1, path2);
        }

        public GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command)
        {
            return Util.Files.GetDirectoryEntry(command);
        }

        public ExtendedFileEntryInfo GetFileEntry(string path)
        {
            return Util.Files.GetFileEntry(path);
        }

        public void CreateDirectory(string path)
        {
            DirectoryEx.Create(path);
        }
        public void DeleteFiles(string[] fileNames)
        {
            // Names are deleted in array order; if FileEx.Delete throws, the loop stops and later
            // names are left untouched.
            foreach (var file in fileNames)
                FileEx.Delete(file);
        }
        public void ClearFolder(string path)
        {
            DirectoryEx.Clear(path);
        }
        public void DeleteDirectories(string[] directoryNames)
        {
            foreach (var dir in directoryNames)
                DirectoryEx.Delete(dir);
        }

        public void FileCopyBatch(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            // Empty directory names are rejected, but empty name arrays are allowed and simply
            // copy nothing.
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException("sourceDirName");
            if (sourceFileNames == null)
                throw new ArgumentNullException("sourceFileNames");
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException("destDirName");
            if (destFileNames == null)
                throw new ArgumentNullException("destFileNames");

            // The two arrays are paired by index: sourceFileNames[i] is copied to
            // destFileNames[i].
            if (sourceFileNames.Length != destFileNames.Length)
                throw new ArgumentException("Source and destination file name arrays must be the same length.");

            if (createDirectory)
                this.CreateDirectory(destDirName);

            for (int i = 0; i < sourceFileNames.Length; i++)
            {
                string sourceFileName = CombinePath(sourceDirName, sourceFileNames[i]);
                string destFileName = CombinePath(destDirName, destFileNames[i]);

                // The read-only flag is cleared only when overwriting is requested; without
                // overwrite, an existing target is left for FileEx.Copy to deal with.
                if (FileExists(destFileName) && overwrite)
                {
                    var destFile = FileEx.GetInfo(destFileName);
                    if ((destFile.Attributes & System.IO.FileAttributes.ReadOnly) != 0)
                        FileEx.SetAttributes(destFileName, destFile.Attributes & ~System.IO.FileAttributes.ReadOnly);
                }

                if (createDirectory)
                {
                    // Destination names may contain subfolders; for example "bin\a.dll" under
                    // destDirName needs destDirName\bin created before the copy.
                    string destSubDir = PathEx.GetDirectoryName(destFileName);
                    if (!string.IsNullOrEmpty(destSubDir))
                        CreateDirectory(destSubDir);
                }

                FileEx.Copy(sourceFileName, destFileName, overwrite);
            }
        }

        public void MoveDirectory(string sourceDirName, string destDirName)
        {
            DirectoryEx.Move(sourceDirName, destDirName);
        }
        public void MoveFile(string sourceFileName, string targetFileName, bool overwrite)
        {
            FileEx.Move(sourceFileName, targetFileName, overwrite);
        }

        public string GetBaseWorkingDirectory()
        {
            // For example, a relative root "A1" gives the base directory combined with
            // "LocalAgents" and "A1"; without a root the base directory itself is returned.
            if (string.IsNullOrEmpty(this.relativeRoot))
                return CoreConfig.BaseWorkingDirectory;
            else
                return PathEx.Combine(CoreConfig.BaseWorkingDirectory, "LocalAgents", this.relativeRoot);
        }

        public bool FileExists(string path)
        {
            return FileEx.Exists(path);
        }
        public bool DirectoryExists(string path)
        {
            return DirectoryEx.Exists(path);
        }

        public Stream OpenFile(string fileName, FileMode mode, FileAccess access)
        {
            // FileShare.Read lets other readers open the same file while this stream is open.
            return FileEx.Open(fileName, mode, access, FileShare.Read);
        }

        public void SetAttributes(string path, DateTime? lastModified, FileAttributes? fileAttributes)
        {
            // Either value may be null and is then skipped; attributes are applied before the
            // write time.
            if (fileAttributes != null)
                FileEx.SetAttributes(path, (FileAttributes)fileAttributes);
            if (lastModified != null)
                FileEx.SetLastWriteTime(path, (DateTime)lastModified);
        }
        public SlimDirectoryInfo GetDirectoryInfo(string path)
        {
            return DirectoryEx.GetInfo(path);
        }
        public IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask)
        {
            return DirectoryEx.GetFileSystemInfos(path, mask);
        }
        public SlimFileInfo GetFileInfo(string path)
        {
            return FileEx.GetInfo(path);
        }
        public void CopyFile(string sourcePath, string targetPath, bool overwrite)
        {
            FileEx.Copy(sourcePath, targetPath, overwrite);
        }
    }
}
