/*
 * Implements file operations for an SSH agent. It reads and changes the remote file system mostly
 * through the agent's SFTP client, and runs cp and touch over the agent's SSH connection to copy
 * files and set times. Paths use '/' separators, and directory paths are often given a trailing
 * slash before they go to SFTP. GetDirectoryEntry walks directories depth-first with an explicit
 * stack and collects listing errors instead of throwing, and GetFileSystemInfos builds its masked,
 * flattened results on top of it. Deletion is recursive: DeleteDirectories empties each folder
 * through ClearFolder, which calls back into DeleteDirectories for subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Extensibility.Agents.Synchronous;
using Privobex.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshFileOperations : IFileOperationsExecuter
    {
        /// <summary>
        /// Supplies the SFTP and SSH clients and the temp path used by the operations below.
        /// </summary>
        private SshAgent agent;

        public SshFileOperations(SshAgent agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Remote paths use '/' and "\n" line endings, and the base working directory is the
        /// agent's temp path.
        /// </summary>
        char IFileOperationsExecuter.GetDirectorySeparator()
        {
            return '/';
        }
        string IFileOperationsExecuter.GetNewLine()
        {
            return "\n";
        }
        string IFileOperationsExecuter.GetBaseWorkingDirectory()
        {
            return this.agent.AgentTempPath;
        }

        /// <summary>
        /// Joins with '/' whatever the local platform's separator is.
        /// </summary>
        public string CombinePath(string path1, string path2)
        {
            return PathEx.Combine('/', path1, path2);
        }

        public GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // An empty path yields a nameless pseudo-root whose only child is the "/" directory,
            // so callers can start browsing from the root without any remote call.
            if (string.IsNullOrEmpty(command.Path))
            {
                return new GetDirectoryEntryResult(new DirectoryEntryInfo(string.Empty, string.Empty, new[] { new DirectoryEntryInfo("/", "/", null, null) }, null), new Exception[0]);
            }

            var path = command.Path;
            // Drops one trailing slash so that the name and parent split correctly, while "/"
            // itself is kept; "/home/user/" becomes "/home/user".
            if (path.EndsWith("/") && path != "/")
                path = path.Substring(0, path.Length - 1);

            string parent = string.Empty;
            string name = string.Empty;
            // For "/" both values stay empty. Otherwise the parent falls back to "/" when PathEx
            // returns null, and the name comes from PathEx.GetFileName.
            if (path != string.Empty && path != "/")
            {
                parent = PathEx.GetDirectoryName(path) ?? "/";
                name = PathEx.GetFileName(path) ?? string.Empty;
            }

            DirectoryEntryBuilder rootEntry;

            // The root has no last segment, so its builder is named "/".
            if (string.IsNullOrEmpty(name))
            {
                rootEntry = new DirectoryEntryBuilder("/");
            }
            else
            {
                rootEntry = new DirectoryEntryBuilder(name);
            }

            // Directories waiting to be listed are popped from a stack, which makes the walk
            // depth-first. Errors from each listing are kept in a list so the walk can go on past
            // them.
            Stack<DirectoryInfoState> remainingEntries = new Stack<DirectoryInfoState>();
            List<Exception> exceptions = new List<Exception>();

            var sftp = this.agent.Sftp;

            // Lists one directory and skips "." and "..". Each subdirectory is added to the
            // builder and pushed for a later listing, and each regular file is recorded with
            // Normal attributes; entries that are neither are left out.
            Action<DirectoryInfoState> processEntry = state =>
            {
                try
                {
                    foreach (var e in sftp.ListDirectory(state.Path))
                    {
                        if ((e.Name == ".") || (e.Name == "..")) continue;

                        if (e.IsDirectory)
                        {
                            remainingEntries.Push(new DirectoryInfoState(state.Entry.Directories.Add(e.Name), e.FullName));
                        }
                        else if (e.IsRegularFile)
                        {
                            state.Entry.AddFile(e.Name, e.Length, e.LastWriteTimeUtc, FileAttributes.Normal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            };

            processEntry(new DirectoryInfoState(rootEntry, path == string.Empty ? "/" : path));

            // Without Recurse only the starting directory is listed; its subdirectories still
            // appear as entries but stay empty.
            while (command.Recurse && (remainingEntries.Count > 0))
            {
                var next = remainingEntries.Pop();
                processEntry(next);
            }

            // The parent path is passed only when IncludeRootPath is set; otherwise an empty
            // string is used.
            return new GetDirectoryEntryResult(rootEntry.ToDirectoryEntryInfo("/", command.IncludeRootPath ? parent : string.Empty, true), exceptions.ToArray());
        }
        public ExtendedFileEntryInfo GetFileEntry(string path)
        {
            var sftpFile = this.agent.Sftp.Get(path);

            // File attributes are always reported as Normal.
            return new ExtendedFileEntryInfo(sftpFile.Name, sftpFile.FullName, sftpFile.Length, sftpFile.LastWriteTimeUtc, FileAttributes.Normal);
        }
        public bool FileExists(string path)
        {
            return this.agent.Sftp.Exists(path);
        }
        /// <summary>
        /// The trailing slash does not make the lookup refer to a directory (SSH.NET finds a file by "file/" too), so
        /// the entry found must also be one.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            string path2 = path;
            if (!path.EndsWith("/"))
            {
                path2 = path + "/";
            }

            // Exists is checked first, so Get only runs on a path that was already found.
            return this.agent.Sftp.Exists(path2) && this.agent.Sftp.Get(path2).IsDirectory;
        }
        public void CreateDirectory(string path)
        {
            // An empty path or the root needs nothing created.
            if (string.IsNullOrEmpty(path) || path == "/") 
                return;

            // try to create the directory in a straightforward manner
            try 
            {
                var path2 = path;
                if (!path.EndsWith("/"))
                {
                    path2 = path + "/";
                }

                this.agent.Sftp.CreateDirectory(path2); 
            }
            // SSH.NET only throws SftpPermissionDeniedException for SSH servers running on Windows,
            // but throws SftpPathNotFoundException for SSH servers running on Unix/Linux
            catch
            {
                var pathSegments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);  // array is zero length 
                                                                                                       // when path only contains "/" 
                if (pathSegments.Length == 0)
                {
                    return;
                }

                // for unix/linux, you must create intermediate/ancestor directories
                for (int i = 1; i <= pathSegments.Length; i++)
                {
                    // Each pass builds one more rooted prefix, so "/a/b/c" gives "/a/", then
                    // "/a/b/", then "/a/b/c/", and only the missing ones are created.
                    var parentPath = "/" + string.Join("/", pathSegments, 0, i) + "/";
                    if (!this.agent.Sftp.Exists(parentPath)) 
                        this.agent.Sftp.CreateDirectory(parentPath);
                }
            }
        }        
        public void DeleteFiles(string[] fileNames)
        {
            // A missing file is skipped; any other error stops the loop and leaves the later files
            // in place.
            foreach (var fileName in fileNames)
            {
                try
                {
                    this.agent.Sftp.DeleteFile(fileName);
                }
                catch (SftpPathNotFoundException)
                {
                    // already been deleted, fine.
                }
            }
        }
        public void ClearFolder(string path)
        {
            // The listing is materialised once so that both filters below share it.
            var items = this.agent.Sftp.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").ToList();

            // Entries that are neither regular files nor directories are not deleted.
            var files =  items.Where(f => f.IsRegularFile);
            var directories = items.Where(f => f.IsDirectory);

            // Subdirectories go first, and each is emptied recursively through DeleteDirectories
            // before it is removed.
            DeleteDirectories(directories.Select(d => d.FullName).ToArray());
            DeleteFiles(files.Select(f => f.FullName).ToArray());

        }
        public void DeleteDirectories(string[] directoryNames)
        {
            foreach (var dirName in directoryNames)
            {
                try
                {
                    // The directory is emptied before DeleteDirectory is called on it; a
                    // SftpPathNotFoundException raised while clearing also skips the removal.
                    ClearFolder(dirName);

                    var dirName2 = dirName;
                    if (!dirName.EndsWith("/"))
                    {
                        dirName2 = dirName + "/";
                    }
                    this.agent.Sftp.DeleteDirectory(dirName2);
                }
                catch (SftpPathNotFoundException) 
                {
                    // already been deleted, fine.
                }
            }
        }        
        public void SetAttributes(string path, DateTime? lastModified, FileAttributes? fileAttributes)
        {
            // Can only set file access time and last write time - file attributes have no analog on SSH server

            // use "touch" command to set file last modified time
            if (lastModified.HasValue)
            {
                // touch -t takes the time as year, month, day, hour and minute, with the seconds
                // after a dot, and -m changes only the modification time. The path is
                // double-quoted and escaped for the shell.
                using (var command = this.agent.Ssh.CreateCommand(string.Format("touch -t {0:yyyyMMddHHmm.ss} -m \"{1}\"", lastModified.Value, EscapeDoubleQuoted(path))))
                    command.Execute();
            }
        }

        public void FileCopyBatch(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            if (createDirectory)
                this.CreateDirectory(destDirName);

            // Source and destination names are paired by index, so destFileNames needs at least as
            // many items as sourceFileNames. Each pair runs its own cp command, and the first
            // error stops the batch.
            for (int i = 0; i < sourceFileNames.Length; i++)
            {
                var sourceFile = CombinePath(sourceDirName, sourceFileNames[i]);
                var targetFile = CombinePath(destDirName, destFileNames[i]);
                // When overwrite is false, cp -n leaves an existing target untouched.
                using (var command = this.agent.Ssh.CreateCommand(
                    string.Format("cp {0} \"{1}\" \"{2}\"", overwrite ? "" : "-n", EscapeDoubleQuoted(sourceFile), EscapeDoubleQuoted(targetFile))
                ))
                {
                    command.Execute();
                    ParseSshCommandAndThrowIfError(command);
                }
            }
        }
        public void MoveDirectory(string sourceDirName, string destDirName)
        {
            var sourceDirName2 = sourceDirName;
            if (!sourceDirName.EndsWith("/"))
            {
                sourceDirName2 = sourceDirName + "/";
            }

            var destDirName2 = destDirName;
            if (!destDirName.EndsWith("/"))
            {
                destDirName2 = destDirName + "/";
            }

            // Both paths are sent with a trailing slash, as elsewhere for directories.
            this.agent.Sftp.RenameFile(sourceDirName2, destDirName2);
        }
        public Stream OpenFile(string path, FileMode fileMode, FileAccess fileAccess)
        {
            // A null or empty path is rejected before it reaches SFTP.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            return this.agent.Sftp.Open(path, fileMode, fileAccess);
        }

        SlimDirectoryInfo IFileOperationsExecuter.GetDirectoryInfo(string path)
        {
            // A trailing slash is added, as in DirectoryExists.
            if (!path.EndsWith("/"))
            {
                path = path + "/";
            }

            var dir = this.agent.Sftp.Get(path);

            return new SlimDirectoryInfo(dir.FullName, dir.LastWriteTimeUtc, FileAttributes.Directory);
        }
        IList<SlimFileSystemInfo> IFileOperationsExecuter.GetFileSystemInfos(string path, MaskingContext mask)
        {
            // Reuses the directory walk without the parent prefix, and recurses only if the mask
            // asks for it.
            var entry = this.GetDirectoryEntry(
                new GetDirectoryEntryCommand { IncludeRootPath = false, Path = path, Recurse = mask.Recurse }
            ).Entry;

            // The root itself is excluded. Each remaining path loses as many leading characters as
            // the root's name plus one separator, so with a root named "src" an entry at
            // "src/a/b.txt" is matched against the mask as "a/b.txt". The result path joins that
            // relative path onto the requested path. Directories get the current UTC time as their
            // timestamp, while files keep the time, size and attributes found by the walk.
            return entry.FlattenWithFiles()
                .Where(e => e.Path != entry.Path) // the root
                .Select(e => new { Entry = e, Path = e.Path.Substring(entry.Name.Length + 1) }) // relative path (without entry name)
                .Where(a => mask.IsMatch(a.Path))
                .Select(a => new { a.Entry, a.Path, File = a.Entry as ExtendedFileEntryInfo })
                .Select
                (
                    a => a.File == null ?
                        (SlimFileSystemInfo)new SlimDirectoryInfo(this.CombinePath(path, a.Path), DateTime.UtcNow, FileAttributes.Directory)
                        : new SlimFileInfo(this.CombinePath(path, a.Path), a.File.LastModifiedDate, a.File.Size, a.File.Attributes)
                ).ToList();
        }
        SlimFileInfo IFileOperationsExecuter.GetFileInfo(string path)
        {
            var file = this.agent.Sftp.Get(path);

            return new SlimFileInfo(file.FullName, file.LastWriteTimeUtc, file.Length, FileAttributes.Normal);
        }
        void IFileOperationsExecuter.CopyFile(string sourcePath, string targetPath, bool overwrite)
        {
            // Same cp call as in FileCopyBatch, for a single file; any stderr output becomes an
            // exception.
            using (var command = this.agent.Ssh.CreateCommand(string.Format("cp {0} \"{1}\" \"{2}\"", overwrite ? "" : "-n", EscapeDoubleQuoted(sourcePath), EscapeDoubleQuoted(targetPath))))
            {
                command.Execute();
                ParseSshCommandAndThrowIfError(command);
            }
        }
        void IFileOperationsExecuter.MoveFile(string sourceFileName, string targetFileName, bool overwrite)
        {
            // The overwrite flag goes to the SFTP rename; no shell command is run.
            this.agent.Sftp.RenameFile(sourceFileName, targetFileName, overwrite);
        }

        /// <summary>
        /// Escapes the four characters that keep a special meaning inside shell double quotes.
        /// Backslashes go first so that the ones added afterwards are not doubled again; for
        /// example, a"b$c becomes a\"b\$c. Null and empty strings come back unchanged.
        /// </summary>
        private static string EscapeDoubleQuoted(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("$", "\\$")
                .Replace("`", "\\`");
        }

        /// <summary>
        /// Any stderr text counts as failure. The exact message "cp: not found", compared ignoring
        /// case, becomes an InvalidOperationException explaining that cp is required; any other
        /// text is thrown as a plain Exception.
        /// </summary>
        private static void ParseSshCommandAndThrowIfError(SshCommand command)
        {
            if (string.IsNullOrEmpty(command.Error))
                return;

            if (command.Error.Equals("cp: not found", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Local file copy on an SSH agent requires \"cp\" to be installed and accessible by the SSH user. Note that \"cp\" is not included with OpenSSH on Windows.");

            throw new Exception(command.Error);
        }

        /// <summary>
        /// Pairs a directory's builder with its remote path while it waits on the walk's stack.
        /// </summary>
        private sealed class DirectoryInfoState
        {
            public DirectoryInfoState(DirectoryEntryBuilder entry, string path)
            {
                this.Entry = entry;
                this.Path = path;
            }

            public DirectoryEntryBuilder Entry { get; }
            public string Path { get; }
        }
    }
}
