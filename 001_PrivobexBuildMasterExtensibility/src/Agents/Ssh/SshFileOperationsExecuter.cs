/*
 * Implements Linux file operations over one SSH session: metadata, listings, deletes, renames,
 * mode and time changes and file streams go through the session's SFTP channel, while copying,
 * clearing, zipping and unzipping are built as shell commands and run on the remote host. Every
 * path placed in a command passes through QuoteArgument, and ExecuteCommand turns a non-zero exit
 * code into an IOException. FileCopyBatchAsync takes a batched cp --parents route when source and
 * destination names are identical, and copies file by file through CopyFileAsync otherwise. The
 * existence checks work by catching the FileNotFoundException that the info methods throw when the
 * path has the other type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshFileOperationsExecuter : Privobex.Agents.ILinuxFileOperationsExecuter
    {
        /// <summary>
        /// Shared by every operation: its Sftp member serves file calls and ExecuteCommandAsync
        /// serves shell commands.
        /// </summary>
        private SshSession session;
        /// <summary>
        /// Handed back unchanged by GetBaseWorkingDirectoryAsync.
        /// </summary>
        private string tempPath;

        public SshFileOperationsExecuter(SshSession session, string tempPath)
        {
            this.session = session;
            this.tempPath = AH.CoalesceString(tempPath, "/tmp/buildmaster");
        }

        public char DirectorySeparator => '/';
        public string NewLine => "\n";

        public string CombinePath(string path1, string path2)
        {
            return PathEx.Combine('/', path1, path2);
        }
        public async Task<SlimFileInfo> GetFileInfoAsync(string path)
        {
            var info = await this.session.Sftp.GetFileInfoAsync(path).ConfigureAwait(false);
            // A directory is reported as not found, so FileExistsAsync answers false for a
            // directory path.
            if (info.IsDirectory)
                throw new FileNotFoundException();
            return new SlimFileInfo(info.FullName, info.ModifiedTime, info.Size, FileAttributes.Normal);
        }
        public async Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path)
        {
            var info = await this.session.Sftp.GetFileInfoAsync(path).ConfigureAwait(false);
            // The mirror rule: a regular file is not found as a directory.
            if (!info.IsDirectory)
                throw new FileNotFoundException();
            return new SlimDirectoryInfo(info.FullName, info.ModifiedTime, FileAttributes.Directory);
        }

        public async Task<bool> FileExistsAsync(string path)
        {
            try
            {
                await this.GetFileInfoAsync(path).ConfigureAwait(false);
                return true;
            }
            catch(FileNotFoundException)
            {
                return false;
            }
        }
        public async Task<bool> DirectoryExistsAsync(string path)
        {
            try
            {
                await this.GetDirectoryInfoAsync(path).ConfigureAwait(false);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        public async Task DeleteFilesAsync(string[] fileNames)
        {
            if (fileNames == null)
                throw new ArgumentNullException(nameof(fileNames));

            foreach (var fileName in fileNames)
            {
                // Deletions run one at a time in array order, and a failure stops the loop,
                // leaving earlier files already deleted.
                await this.session.Sftp.DeleteFileAsync(fileName).ConfigureAwait(false);
            }
        }
        public async Task DeleteDirectoriesAsync(string[] directoryNames)
        {
            if (directoryNames == null)
                throw new ArgumentNullException(nameof(directoryNames));

            foreach (var directoryName in directoryNames)
            {
                await this.session.Sftp.DeleteDirectoryAsync(directoryName).ConfigureAwait(false);
            }
        }
        public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            return this.session.Sftp.RenameAsync(sourceFileName, targetFileName, overwrite);
        }
        public Task MoveDirectoryAsync(string sourceDirName, string destDirName)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));

            return this.session.Sftp.RenameAsync(sourceDirName, destDirName, false);
        }

        public async Task<FileAttributes> GetAttributesAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var stat = await this.session.Sftp.GetFileInfoAsync(path).ConfigureAwait(false);
            // Only two values can come back, Directory or Normal; no other attribute bits are read
            // from the SFTP stat.
            return stat.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal;
        }
        public Task SetAttributesAsync(string path, FileAttributes fileAttributes)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // not supported in sftp
            return Task.FromResult<object>(null);
        }
        public Task SetFileModeAsync(string path, int posixFileMode)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return this.session.Sftp.SetFileInfoAsync(path, null, new Privobex.Ssh.PosixFileMode(posixFileMode));
        }
        public Task SetLastWriteTimeAsync(string path, DateTime lastModified)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return this.session.Sftp.SetFileInfoAsync(path, lastModified, null);
        }
        public Task CreateDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return this.session.Sftp.CreateDirectoryAsync(path);
        }
        public Task CreateDirectoryAsync(string path, int posixFileMode)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return this.session.Sftp.CreateDirectoryAsync(path, new Privobex.Ssh.PosixFileMode(posixFileMode));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Note the argument order: OpenAsync takes access before mode. The fixed
            // FromDecimal(644) mode is used instead of a caller-supplied one.
            return this.session.Sftp.OpenAsync(path, fileAccess, fileMode, Privobex.Ssh.PosixFileMode.FromDecimal(644));
        }
        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            return this.session.Sftp.OpenAsync(path, fileAccess, fileMode, new Privobex.Ssh.PosixFileMode(posixFileMode));
        }
        public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));
            if (mask == null)
                throw new ArgumentNullException(nameof(mask));

            var list = new List<SlimFileSystemInfo>();
            // The full listing is built first, recursing when mask.Recurse is set, and filtering
            // happens afterwards.
            await this.ListDirectoryInternalAsync(path, list, mask.Recurse).ConfigureAwait(false);

            if (mask.MatchAll)
                return list;

            var results = new List<SlimFileSystemInfo>();
            foreach (var item in list)
            {
                // The mask sees names relative to path: with path "/src" and item "/src/a/b.txt",
                // Substring gives "/a/b.txt" and TrimStart gives "a/b.txt"; a path given as
                // "/src/" yields the same result.
                string relativeName = item.FullName.Substring(path.Length).TrimStart('/');
                if (mask.IsMatch(relativeName))
                    results.Add(item);
            }
            return results;
        }

        public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // -T makes cp treat the target as a file name rather than a directory to copy into,
            // and -n keeps an existing target. For example, with overwrite false this builds cp -T
            // -n 'src' 'dst'.
            string command = "cp -T ";
            if (!overwrite)
                command += "-n ";

            command += $"{QuoteArgument(sourcePath)} {QuoteArgument(targetPath)}";

            return ExecuteCommand(command);
        }

        public Task ClearDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            string value = path;
            if (!value.EndsWith("/"))
                value += "/";

            // The star is outside the quotes, so the remote shell expands it inside the directory;
            // top-level dot-prefixed names do not match it. With rm -f, an unmatched literal star
            // is not an error.
            return ExecuteCommand($"rm -rf {QuoteArgument(value)}*");
        }
        public async Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (sourceFileNames == null)
                throw new ArgumentNullException(nameof(sourceFileNames));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));
            if (destFileNames == null)
                throw new ArgumentNullException(nameof(destFileNames));
            if (sourceFileNames.Length != destFileNames.Length)
                throw new ArgumentException($"Length of {nameof(sourceFileNames)} does not match length of {nameof(destFileNames)}.");

            // The fast path needs each destination name to equal its source name, because cp
            // --parents keeps the relative path as given; any empty name sends the call to the
            // slow path, which reports it.
            if (sourceFileNames.SequenceEqual(destFileNames) && !sourceFileNames.Any(string.IsNullOrEmpty))
            {
                await this.FileCopyBatchFastAsync(sourceDirName, destDirName, sourceFileNames, overwrite, createDirectory).ConfigureAwait(false);
            }
            else
            {
                if (createDirectory)
                    await this.CreateDirectoryAsync(destDirName).ConfigureAwait(false);

                for(int i = 0; i < sourceFileNames.Length; i++)
                {
                    string source = sourceFileNames[i];
                    // Names are checked as the loop reaches them, so files before a bad entry have
                    // already been copied when the exception is thrown.
                    if (string.IsNullOrEmpty(source))
                        throw new ArgumentException("Null or empty source file name was specified.");

                    string dest = destFileNames[i];
                    if (string.IsNullOrEmpty(dest))
                        throw new ArgumentException("Null or empty destination file name was specified.");

                    if (createDirectory)
                        await this.CreateDirectoryAsync(PathEx.GetDirectoryName(this.CombinePath(destDirName, dest))).ConfigureAwait(false);

                    await this.CopyFileAsync(this.CombinePath(sourceDirName, source), this.CombinePath(destDirName, dest), overwrite).ConfigureAwait(false);
                }
            }
        }
        private async Task FileCopyBatchFastAsync(string sourceDirName, string destDirName, string[] fileNames, bool overwrite, bool createDirectory)
        {
            if (createDirectory)
            {
                // Collects destDirName plus the parent of every target, with duplicates removed,
                // so that one mkdir -p run (or a few, if the list is long) creates them all.
                var directories = new[] { destDirName }
                    .Concat(fileNames.Select(f => PathEx.GetDirectoryName(this.CombinePath(destDirName, f))))
                    .Distinct();

                await this.ExecuteCommandArgs("mkdir -p", directories).ConfigureAwait(false);
            }

            // Example: source "/a", dest "/b", file "x/y.txt" gives cd '/a' && cp --parents -t
            // '/b' -n 'x/y.txt', which writes /b/x/y.txt. The cd is part of the command text, so
            // every chunk that ExecuteCommandArgs runs repeats it.
            string command = $"cd {QuoteArgument(sourceDirName)} && cp --parents -t {QuoteArgument(destDirName)}";
            if (!overwrite)
                command += " -n";

            await this.ExecuteCommandArgs(command, fileNames).ConfigureAwait(false);
        }
        public Task<string> GetBaseWorkingDirectoryAsync()
        {
            return Task.FromResult(this.tempPath);
        }

        /// <exception cref="IOException">
        /// Zip command failed.
        /// </exception>
        public async Task CreateZipFileAsync(string sourcePath, string targetFileName)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            // The star is expanded after the cd, so archive entries are relative to sourcePath,
            // and dot-prefixed names at the top level are left out. The separator is "&&", so
            // zip does not run if the cd fails.
            string zipCommand = $"cd {QuoteArgument(sourcePath)} && zip -ry {QuoteArgument(targetFileName)} *";

            // Because of the cd, a relative targetFileName resolves against sourcePath.
            var result = await this.session.ExecuteCommandAsync(zipCommand, CancellationToken.None).ConfigureAwait(false);
            // Unlike ExecuteCommand, the stderr lines are joined with spaces, and the message is
            // empty if nothing was written to stderr.
            if (result.ExitCode != 0)
                throw new IOException(string.Join(" ", result.Error));
        }

        public async Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // -o overwrites existing files when overwrite is set; -n leaves them untouched
            // otherwise.
            var result = await this.session.ExecuteCommandAsync($"unzip {(overwrite ? "-o" : "-n")} {QuoteArgument(sourceFileName)} -d {QuoteArgument(targetPath)}", CancellationToken.None).ConfigureAwait(false);
            if (result.ExitCode != 0)
                throw new IOException(string.Join(" ", result.Error));
        }
        /// <summary>
        /// Only the Overwrite flag is read; any other option bits are ignored.
        /// </summary>
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options) => this.ExtractZipFileAsync(sourceFileName, targetPath, options.HasFlag(FileCreationOptions.Overwrite));

        private async Task ListDirectoryInternalAsync(string path, List<SlimFileSystemInfo> list, bool recursive)
        {
            // The result is enumerated twice below: first to collect entries and then to recurse
            // into them.
            var sftpList = await this.session.Sftp.ListDirectoryAsync(path).ConfigureAwait(false);

            foreach (var item in sftpList)
            {
                // Only directories and regular files are kept; entries of any other kind are
                // skipped.
                if (item.IsDirectory || item.IsRegularFile)
                    list.Add(Convert(item));
            }
            // All entries of one level are added before any subdirectory is read, so the list
            // groups each directory's direct children together.
            if (recursive)
            {
                foreach (SftpFileInfo item in sftpList)
                {
                    if (item.IsDirectory)
                        await this.ListDirectoryInternalAsync(item.FullName, list, true).ConfigureAwait(false);
                }
            }
        }
        private static SlimFileSystemInfo Convert(SftpFileInfo info)
        {
            if (info.IsDirectory)
                return new SlimDirectoryInfo(info.FullName, info.ModifiedTime, FileAttributes.Directory);
            else
                return new SlimFileInfo(info.FullName, info.ModifiedTime, info.Size, FileAttributes.Normal);
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' (close,
            // escaped quote, reopen): it's becomes 'it'\''s'. Null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private async Task ExecuteCommand(string command)
        {
            var result = await this.session.ExecuteCommandAsync(command, CancellationToken.None).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                // Prefers the remote stderr text for the message, and falls back to the command
                // and its exit code when stderr is empty.
                string error = string.Join(Environment.NewLine, result.Error).Trim();
                if (!string.IsNullOrEmpty(error))
                    throw new IOException("Error executing command: " + error);
                else
                    throw new IOException($"Error executing command \"{command}\": exit code {result.ExitCode}");
            }
        }
        /// <summary>
        /// Appends the quoted arguments to command and splits them across several runs so that no
        /// single command line grows without bound.
        /// </summary>
        private async Task ExecuteCommandArgs(string command, IEnumerable<string> args)
        {
            bool data = false;
            var builder = new StringBuilder(command);

            foreach (var a in args)
            {
                builder.Append(" " + QuoteArgument(a));
                data = true;
                // The length is checked after each append, so a run can exceed 10000 characters by
                // one argument. The builder then restarts from the bare command prefix.
                if (builder.Length > 10000)
                {
                    await this.ExecuteCommand(builder.ToString()).ConfigureAwait(false);
                    builder.Clear().Append(command);
                    data = false;
                }
            }
            // Runs the remaining partial batch. With no arguments at all, nothing is executed.
            if (data)
                await this.ExecuteCommand(builder.ToString()).ConfigureAwait(false);
        }
    }
}
