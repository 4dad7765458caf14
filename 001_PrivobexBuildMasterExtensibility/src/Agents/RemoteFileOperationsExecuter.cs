/*
 * Implements IFileOperationsExecuter by passing each file operation to an IRemoteMethodExecuter as
 * a delegate plus its arguments, so the work runs wherever that executer runs it. Path combining,
 * the separator and the newline are computed locally, and the base working directory comes from
 * the supplied callback. Many delegates reuse LocalFileOperationsExecuter.Instance or the FileEx
 * and DirectoryEx helpers, so both executers share the same file logic. OpenFile gets a
 * RemoteStream handle and wraps it in WrappedStream, where each read, write, seek or length query
 * is a separate executer call; a 64 KB BufferedStream in front groups small reads and writes into
 * fewer of those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.BuildMaster.Files;
using Privobex.IO;
using Privobex.BuildMaster.Extensibility.Agents.Synchronous;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// IFileOperationsExecuter implementation that can be used to run file operations on a remote
    /// agent by another executer.
    /// </summary>
    internal sealed class RemoteFileOperationsExecuter : IFileOperationsExecuter
    {
        private IRemoteMethodExecuter agent = null;
        /// <summary>
        /// Called on every GetBaseWorkingDirectory call, so the value is not cached here.
        /// </summary>
        private Func<string> baseWorkingDirectory;

        public RemoteFileOperationsExecuter(IRemoteMethodExecuter agent, Func<string> getBaseWorkingDirectory)
        {
            this.agent = agent;
            this.baseWorkingDirectory = getBaseWorkingDirectory;
        }

        public char GetDirectorySeparator()
        {
            // Fixed to a backslash whatever the local platform is, while GetNewLine below reports
            // the local machine's newline.
            return '\\';
        }

        public string GetNewLine()
        {
            return Environment.NewLine;
        }

        public string CombinePath(string path1, string path2)
        {
            // Combined locally with PathEx; no executer call is made.
            return PathEx.Combine(path1, path2);
        }

        GetDirectoryEntryResult IFileOperationsExecuter.GetDirectoryEntry(GetDirectoryEntryCommand command)
        {
            return this.agent.InvokeFunc<GetDirectoryEntryCommand, GetDirectoryEntryResult>(Util.Files.GetDirectoryEntry, command);
        }

        ExtendedFileEntryInfo IFileOperationsExecuter.GetFileEntry(string path)
        {
            return this.agent.InvokeFunc<string, ExtendedFileEntryInfo>(Util.Files.GetFileEntry, path);
        }

        bool IFileOperationsExecuter.FileExists(string path)
        {
            return this.agent.InvokeFunc<string, bool>(File.Exists, path);
        }

        bool IFileOperationsExecuter.DirectoryExists(string path)
        {
            return this.agent.InvokeFunc<string, bool>(Directory.Exists, path);
        }

        void IFileOperationsExecuter.CreateDirectory(string path)
        {
            // The lambda discards the DirectoryInfo that CreateDirectory returns, so it fits
            // InvokeAction<string>.
            this.agent.InvokeAction<string>(p => Directory.CreateDirectory(p), path);
        }
        void IFileOperationsExecuter.DeleteFiles(string[] fileNames)
        {
            this.agent.InvokeAction<string[]>(f => LocalFileOperationsExecuter.Instance.DeleteFiles(f), fileNames);
        }
        void IFileOperationsExecuter.ClearFolder(string path)
        {
            this.agent.InvokeAction<string>(p => DirectoryEx.Clear(p), path);
        }
        void IFileOperationsExecuter.DeleteDirectories(string[] directoryNames)
        {
            this.agent.InvokeAction<string[]>(d =>LocalFileOperationsExecuter.Instance.DeleteDirectories(d), directoryNames);
        }

        void IFileOperationsExecuter.SetAttributes(string path, DateTime? lastModified, FileAttributes? fileAttributes)
        {
            this.agent.InvokeAction<string, DateTime?, FileAttributes?>((p, m, a) => LocalFileOperationsExecuter.Instance.SetAttributes(p, m, a), path, lastModified, fileAttributes);
        }

        void IFileOperationsExecuter.FileCopyBatch(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            // Six parameters are passed through InvokeMethod with an explicitly typed Action
            // rather than an InvokeAction overload.
            this.agent.InvokeMethod(new Action<string, string[], string, string[], bool, bool>((sdn, sfn, ddn, dfn, o, c) => LocalFileOperationsExecuter.Instance.FileCopyBatch(sdn, sfn, ddn, dfn, o, c)), sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory);
        }
        void IFileOperationsExecuter.MoveDirectory(string sourceDirName, string destDirName)
        {
            this.agent.InvokeAction<string, string>((s, d) => LocalFileOperationsExecuter.Instance.MoveDirectory(s, d), sourceDirName, destDirName);
        }

        string IFileOperationsExecuter.GetBaseWorkingDirectory()
        {
            return this.baseWorkingDirectory();
        }

        Stream IFileOperationsExecuter.OpenFile(string path, FileMode fileMode, FileAccess fileAccess)
        {
            // An empty path is rejected before any executer call is made.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            // The remote stream is opened first; if the wrapping below throws, the catch closes
            // this handle.
            var remote = this.agent.InvokeFunc<string, FileMode, FileAccess, RemoteStream>(RemoteStream.Open, path, fileMode, fileAccess);
            try
            {
                return new BufferedStream(new WrappedStream(this.agent, fileAccess, remote), 65536);
            }
            catch
            {
                try
                {
                    // Errors from the close attempt are swallowed so that the rethrow below
                    // reports the original failure.
                    this.agent.InvokeAction(new Action(remote.Close));
                }
                catch
                {
                }

                throw;
            }
        }

        SlimDirectoryInfo IFileOperationsExecuter.GetDirectoryInfo(string path)
        {
            return this.agent.InvokeFunc<string, SlimDirectoryInfo>(DirectoryEx.GetInfo, path);
        }

        IList<SlimFileSystemInfo> IFileOperationsExecuter.GetFileSystemInfos(string path, MaskingContext mask)
        {
            return this.agent.InvokeFunc<string, MaskingContext, IList<SlimFileSystemInfo>>(DirectoryEx.GetFileSystemInfos, path, mask);
        }

        SlimFileInfo IFileOperationsExecuter.GetFileInfo(string path)
        {
             return this.agent.InvokeFunc<string, SlimFileInfo>(FileEx.GetInfo, path);
        }

        void IFileOperationsExecuter.CopyFile(string sourcePath, string targetPath, bool overwrite)
        {
            this.agent.InvokeAction<string, string, bool>(FileEx.Copy, sourcePath, targetPath, overwrite);
        }

        void IFileOperationsExecuter.MoveFile(string sourceFileName, string targetFileName, bool overwrite)
        {
            this.agent.InvokeAction<string, string, bool>(FileEx.Move, sourceFileName, targetFileName, overwrite);
        }

        /// <summary>
        /// Stream adapter that turns each Stream call into an executer call on the RemoteStream
        /// handle.
        /// </summary>
        internal sealed class WrappedStream : Stream
        {
            /// <summary>
            /// Set on the first Dispose so the remote Close is sent only once.
            /// </summary>
            private bool disposed;
            private IRemoteMethodExecuter agent;
            private FileAccess access;
            private RemoteStream remoteStream;

            public WrappedStream(IRemoteMethodExecuter agent, FileAccess access, RemoteStream remote)
            {
                this.agent = agent;
                this.access = access;
                this.remoteStream = remote;
            }

            public override bool CanRead
            {
                // Read and write ability come only from the FileAccess the file was opened with;
                // no executer call is needed.
                get { return this.access == FileAccess.Read || this.access == FileAccess.ReadWrite; }
            }

            public override bool CanSeek
            {
                get { return true; }
            }

            public override bool CanWrite
            {
                get { return this.access == FileAccess.Write || this.access == FileAccess.ReadWrite; }
            }

            public override long Position
            {
                // Each get is an executer call; a set is a seek from the start of the stream.
                get { return this.agent.InvokeFunc<long>(this.remoteStream.GetPosition); }
                set { this.Seek(value, SeekOrigin.Begin); }
            }

            /// <summary>
            /// Nothing is held here, because each Write is sent to the executer at once; the
            /// surrounding BufferedStream flushes its own buffer.
            /// </summary>
            public override void Flush()
            {
            }

            public override long Length
            {
                get { return this.agent.InvokeFunc<long>(this.remoteStream.GetLength); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");
                // The offset must point at an existing element, so an empty buffer is rejected
                // even when count is 0.
                if (offset < 0 || offset >= buffer.Length)
                    throw new ArgumentOutOfRangeException("offset");
                if (count < 0 || offset + count > buffer.Length)
                    throw new ArgumentOutOfRangeException("count");

                // The executer returns an array that may be shorter than count; its actual length
                // is what gets copied and returned.
                byte[] read = this.agent.InvokeFunc<int, byte[]>(this.remoteStream.Read, count);
                Array.Copy(read, 0, buffer, offset, read.Length);
                return read.Length;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return this.agent.InvokeFunc<long, SeekOrigin, long>(this.remoteStream.Seek, offset, origin);
            }

            public override void SetLength(long value)
            {
                this.agent.InvokeAction<long>(this.remoteStream.SetLength, value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");
                if (offset < 0 || offset >= buffer.Length)
                    throw new ArgumentOutOfRangeException("offset");
                if (count < 0 || offset + count > buffer.Length)
                    throw new ArgumentOutOfRangeException("count");

                byte[] data = buffer;
                // Data is copied only when the slice is not the whole buffer; for example, a
                // 100-byte buffer with offset 10 and count 20 sends a new 20-byte array.
                if (offset != 0 || count != buffer.Length)
                {
                    data = new byte[count];
                    Array.Copy(buffer, offset, data, 0, count);
                }

                this.agent.InvokeAction<byte[]>(this.remoteStream.Write, data);
            }

            protected override void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    // The flag is set before the close call, so a failed close is not tried again;
                    // the failure itself is swallowed.
                    this.disposed = true;
                    try
                    {
                        this.agent.InvokeAction(new Action(this.remoteStream.Close));
                    }
                    catch
                    {
                    }
                }

                base.Dispose(disposing);
            }
        }
    }
}
