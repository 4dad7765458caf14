/*
 * Wraps a stream opened over a pooled SSH session. Every member forwards to the inner stream and
 * rethrows the library's SFTP and SSH exceptions as SshAgentException. The wrapper owns two
 * resources handed over by SshConnectionPool.OpenFileAsync: the pooled connection and one slot
 * already taken from the semaphore it is given. Disposing the wrapper returns both, so the slot
 * stays occupied for exactly as long as the stream is open.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshAgentStream : Stream
    {
        private readonly Stream stream;
        /// <summary>
        /// Lease that keeps the underlying session checked out of the pool while the stream is in
        /// use.
        /// </summary>
        private readonly SshPooledConnection connection;
        /// <summary>
        /// Semaphore whose slot was acquired before this wrapper was built; the wrapper releases it
        /// exactly once.
        /// </summary>
        private readonly SemaphoreSlim semaphore;
        /// <summary>
        /// Guards the release. This SemaphoreSlim is built without a maximum count, so a second
        /// Release would silently add a slot that was never taken.
        /// </summary>
        private bool disposed;

        public SshAgentStream(Stream stream, SshPooledConnection connection, SemaphoreSlim semaphore)
        {
            this.stream = stream;
            this.connection = connection;
            this.semaphore = semaphore;
        }

        public override bool CanRead => Invoke(() => this.stream.CanRead);
        public override bool CanWrite => Invoke(() => this.stream.CanWrite);
        public override bool CanSeek => Invoke(() => this.stream.CanSeek);
        public override bool CanTimeout => Invoke(() => this.stream.CanTimeout);
        public override int ReadTimeout
        {
            get => Invoke(() => this.stream.ReadTimeout);
            set => Invoke(() => this.stream.ReadTimeout = value);
        }
        public override int WriteTimeout
        {
            get => Invoke(() => this.stream.WriteTimeout);
            set => Invoke(() => this.stream.WriteTimeout = value);
        }
        /// <summary>
        /// Overridden so bulk copies also get exception translation.
        /// </summary>
        public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
            => InvokeAsync(() => this.stream.CopyToAsync(destination, bufferSize, cancellationToken));
        public override void Flush() => Invoke(() => this.stream.Flush());
        public override Task FlushAsync(CancellationToken cancellationToken)
            => InvokeAsync(() => this.stream.FlushAsync(cancellationToken));
        public override long Length => Invoke(() => this.stream.Length);
        public override long Position
        {
            get => Invoke(() => this.stream.Position);
            set => Invoke(() => this.stream.Position = value);
        }
        public override void SetLength(long value) => Invoke(() => this.stream.SetLength(value));
        public override long Seek(long offset, SeekOrigin origin) => Invoke(() => this.stream.Seek(offset, origin));
        public override int Read(byte[] buffer, int offset, int count) => Invoke(() => this.stream.Read(buffer, offset, count));
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => InvokeAsync(() => this.stream.ReadAsync(buffer, offset, count, cancellationToken));
        public override int ReadByte() => Invoke(() => this.stream.ReadByte());
        public override void Write(byte[] buffer, int offset, int count) => Invoke(() => this.stream.Write(buffer, offset, count));
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => InvokeAsync(() => this.stream.WriteAsync(buffer, offset, count, cancellationToken));
        public override void WriteByte(byte value) => Invoke(() => this.stream.WriteByte(value));

        /// <summary>
        /// The nested finally blocks fix the order: inner stream first, then the connection, then
        /// the semaphore slot. Each later step still runs if an earlier one throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
                try
                {
                    try
                    {
                        Invoke(this.stream.Dispose);
                    }
                    finally
                    {
                        this.connection.Dispose();
                    }
                }
                finally
                {
                    this.semaphore.Release();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the two library exception types are translated; any other exception propagates
        /// unchanged.
        /// </summary>
        private static T Invoke<T>(Func<T> fn)
        {
            try
            {
                return fn();
            }
            catch (Privobex.Ssh.SftpException ex)
            {
                throw new SshAgentException(ex);
            }
            catch (Privobex.Ssh.SshException ex)
            {
                throw new SshAgentException(ex);
            }
        }

        private static void Invoke(Action fn)
        {
            try
            {
                fn();
            }
            catch (Privobex.Ssh.SftpException ex)
            {
                throw new SshAgentException(ex);
            }
            catch (Privobex.Ssh.SshException ex)
            {
                throw new SshAgentException(ex);
            }
        }

        /// <summary>
        /// The call is awaited inside the try, so a task that faults later is translated too, not
        /// just a synchronous throw from fn.
        /// </summary>
        private static async Task<T> InvokeAsync<T>(Func<Task<T>> fn)
        {
            try
            {
                return await fn().ConfigureAwait(false);
            }
            catch (Privobex.Ssh.SftpException ex)
            {
                throw new SshAgentException(ex);
            }
            catch (Privobex.Ssh.SshException ex)
            {
                throw new SshAgentException(ex);
            }
        }

        private static async Task InvokeAsync(Func<Task> fn)
        {
            try
            {
                await fn().ConfigureAwait(false);
            }
            catch (Privobex.Ssh.SftpException ex)
            {
                throw new SshAgentException(ex);
            }
            catch (Privobex.Ssh.SshException ex)
            {
                throw new SshAgentException(ex);
            }
        }
    }
}
