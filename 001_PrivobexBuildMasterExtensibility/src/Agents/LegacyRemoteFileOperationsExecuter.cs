/*
 * Exposes file operations on a remote agent by sending each call through the agent's
 * IRemoteMethodExecuter, mostly as remote invocations of static file, directory and zip helpers.
 * Opening a file returns a local stream whose reads, writes, seeks and length queries each become
 * a remote call on a RemoteStream handle. That stream sits behind a 64 KB BufferedStream so that
 * small reads and writes are grouped into fewer round trips. Disposing the returned stream closes
 * the remote handle. The base working directory is computed lazily, once, from the delegate given
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents
{
#pragma warning disable 618
    /// <summary>
    /// File operations that run on the agent through remote method calls instead of a dedicated
    /// file protocol.
    /// </summary>
    internal sealed class LegacyRemoteFileOperationsExecuter : IFileOperationsExecuter
    {
        /// <summary>
        /// Executer taken from the agent once, in the constructor; every operation in this class
        /// and in its stream goes through it.
        /// </summary>
        private IRemoteMethodExecuter remote;
        /// <summary>
        /// Lazy, so the supplied delegate runs at most once, on the first
        /// GetBaseWorkingDirectoryAsync call, and its result is reused.
        /// </summary>
        private Lazy<string> baseWorkingDirectory;

        public LegacyRemoteFileOperationsExecuter(BuildMasterAgent agent, Func<string> getBaseWorkingDirectory)
        {
            this.remote = agent.GetService<IRemoteMethodExecuter>();
            this.baseWorkingDirectory = new Lazy<string>(getBaseWorkingDirectory);
        }

        /// <summary>
        /// Paths are always built with a backslash, whatever the local platform uses.
        /// </summary>
        public char DirectorySeparator => '\\';
        public string NewLine => Environment.NewLine;

        public string CombinePath(string path1, string path2) => PathEx.Combine(this.DirectorySeparator, path1, path2);

        /// <summary>
        /// The first call runs the constructor's delegate synchronously; later calls return the
        /// cached value.
        /// </summary>
        public Task<string> GetBaseWorkingDirectoryAsync() => Task.FromResult(this.baseWorkingDirectory.Value);

        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
        {
            // The remote side opens the file and returns a handle that holds only a stream id; the
            // FileStream itself stays on the agent.
            var remoteStream = RemoteMethodExecuter.InvokeFunc<string, FileMode, FileAccess, RemoteStream>(this.remote, RemoteStream.Open, path, fileMode, fileAccess);
            // Reads and writes collect in the 64 KB buffer, so one remote call can serve many
            // small caller operations.
            return Task.FromResult<Stream>(new BufferedStream(new LegacyRemoteFileStream(this.remote, remoteStream, fileAccess), 65536));
        }

        public Task ClearDirectoryAsync(string path) => RemoteMethodExecuter.InvokeActionAsync(this.remote, DirectoryEx.Clear, path);
        public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => RemoteMethodExecuter.InvokeActionAsync(this.remote, FileEx.Copy, sourcePath, targetPath, overwrite);
        public Task CreateDirectoryAsync(string path) => RemoteMethodExecuter.InvokeActionAsync(this.remote, DirectoryEx.Create, path);
        /// <summary>
        /// The remote helper takes the target zip name first and the source path second, which is
        /// the reverse of this method's parameters.
        /// </summary>
        public Task CreateZipFileAsync(string sourcePath, string targetFileName) => RemoteMethodExecuter.InvokeActionAsync(this.remote, Zipper.CreateZip, targetFileName, sourcePath);

        /// <summary>
        /// Runs one blocking remote delete per name, in array order, then returns an
        /// already-completed task.
        /// </summary>
        public Task DeleteDirectoriesAsync(string[] directoryNames)
        {
            foreach (var name in directoryNames)
                RemoteMethodExecuter.InvokeAction(this.remote, DirectoryEx.Delete, name);
            return PrivobexLib.NullTask;
        }

        /// <summary>
        /// Like DeleteDirectoriesAsync: one blocking remote delete per file name, then a completed
        /// task.
        /// </summary>
        public Task DeleteFilesAsync(string[] fileNames)
        {
            foreach (var name in fileNames)
                RemoteMethodExecuter.InvokeAction(this.remote, FileEx.Delete, name);
            return PrivobexLib.NullTask;
        }

        public Task<bool> DirectoryExistsAsync(string path) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, DirectoryEx.Exists, path);
        
        [Obsolete]
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => RemoteMethodExecuter.InvokeActionAsync(this.remote, Util.Files.ExtractZipFile, sourceFileName, targetPath, overwrite);
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options) => RemoteMethodExecuter.InvokeActionAsync(this.remote, Util.Files.ExtractZipFile, sourceFileName, targetPath, options);
        /// <summary>
        /// Runs the batch copy remotely by passing a delegate to LocalFileOperationsExecuter's
        /// instance method, with all six arguments boxed in an object array in the delegate's
        /// parameter order.
        /// </summary>
        public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory) => RemoteMethodExecuter.InvokeMethodAsync(this.remote, new Action<string, string[], string, string[], bool, bool>(LocalFileOperationsExecuter.Instance.FileCopyBatch), new object[] { sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory });
        public Task<bool> FileExistsAsync(string path) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, FileEx.Exists, path);
        public Task<FileAttributes> GetAttributesAsync(string path) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, FileEx.GetAttributes, path);
        public Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, DirectoryEx.GetInfo, path);
        public Task<SlimFileInfo> GetFileInfoAsync(string path) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, FileEx.GetInfo, path);
        public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask) => RemoteMethodExecuter.InvokeFuncAsync(this.remote, DirectoryEx.GetFileSystemInfos, path, mask);
        public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => RemoteMethodExecuter.InvokeActionAsync(this.remote, DirectoryEx.Move, sourceDirName, destDirName);
        public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => RemoteMethodExecuter.InvokeActionAsync(this.remote, FileEx.Move, sourceFileName, targetFileName, overwrite);
        public Task SetAttributesAsync(string path, FileAttributes fileAttributes) => RemoteMethodExecuter.InvokeActionAsync(this.remote, FileEx.SetAttributes, path, fileAttributes);
        public Task SetLastWriteTimeAsync(string path, DateTime lastModified) => RemoteMethodExecuter.InvokeActionAsync(this.remote, FileEx.SetLastWriteTime, path, lastModified);

        /// <summary>
        /// Client-side stream over a RemoteStream handle; each member is a separate blocking remote
        /// call.
        /// </summary>
        private sealed class LegacyRemoteFileStream : Stream
        {
            private IRemoteMethodExecuter remote;
            private RemoteStream remoteStream;
            private FileAccess fileAccess;
            private bool disposed;

            public LegacyRemoteFileStream(IRemoteMethodExecuter remote, RemoteStream remoteStream, FileAccess fileAccess)
            {
                this.remote = remote;
                this.remoteStream = remoteStream;
                this.fileAccess = fileAccess;
            }

            /// <summary>
            /// FileAccess is a flags value, so ReadWrite makes both CanRead and CanWrite true.
            /// </summary>
            public override bool CanRead => (this.fileAccess & FileAccess.Read) != 0;
            public override bool CanWrite => (this.fileAccess & FileAccess.Write) != 0;
            public override bool CanSeek => true;
            /// <summary>
            /// Not cached: each access of Length or Position costs a round trip.
            /// </summary>
            public override long Length => RemoteMethodExecuter.InvokeFunc(this.remote, this.remoteStream.GetLength);
            public override long Position
            {
                get => RemoteMethodExecuter.InvokeFunc(this.remote, this.remoteStream.GetPosition);
                // Setting Position is a seek from the beginning, so it also needs a remote call.
                set => this.Seek(value, SeekOrigin.Begin);
            }

            /// <summary>
            /// Left empty because every Write is sent at once; pending data lives in the outer
            /// BufferedStream, which flushes into Write.
            /// </summary>
            public override void Flush()
            {
            }
            /// <summary>
            /// Asks the agent for up to count bytes and copies what comes back to buffer at offset.
            /// The remote array may be shorter, e.g. a request for 65536 bytes with 1000 left
            /// returns 1000, and an empty array means end of file, giving 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                var bytes = RemoteMethodExecuter.InvokeFunc(this.remote, this.remoteStream.Read, count);
                Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
                return bytes.Length;
            }
            public override long Seek(long offset, SeekOrigin origin) => RemoteMethodExecuter.InvokeFunc(this.remote, this.remoteStream.Seek, offset, origin);
            public override void SetLength(long value) => RemoteMethodExecuter.InvokeAction(this.remote, this.remoteStream.SetLength, value);
            /// <summary>
            /// Copies only the requested slice into a new array, so the agent gets exactly count
            /// bytes and not the whole caller buffer.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                var data = new byte[count];
                Buffer.BlockCopy(buffer, offset, data, 0, count);
                RemoteMethodExecuter.InvokeAction(this.remote, this.remoteStream.Write, data);
            }
            /// <summary>
            /// Closes the remote stream only once and only on explicit disposal; a finalizer call
            /// just marks the object disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                        RemoteMethodExecuter.InvokeAction(this.remote, this.remoteStream.Close);
                    this.disposed = true;
                }

                base.Dispose(disposing);
            }
        }
    }
#pragma warning restore 618
}
