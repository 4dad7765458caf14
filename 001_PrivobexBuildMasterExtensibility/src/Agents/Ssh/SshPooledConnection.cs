/*
 * Represents one checked-out session from SshConnectionPool, holding one slot of the pool's
 * semaphore. The RunAsync overloads run work on the session, translate library exceptions, and
 * mark the lease bad on any failure. Dispose, which runs at most once, disposes a bad session or
 * otherwise returns it to the pool's idle bag. Either way it releases the slot.
 */
using System;
using System.Threading.Tasks;
using Privobex.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshPooledConnection : IDisposable
    {
        private readonly SshConnectionPool pool;
        private bool isBad;
        private bool disposed;

        internal readonly SshSession session;

        public SshPooledConnection(SshConnectionPool pool, SshSession session)
        {
            this.pool = pool;
            this.session = session;
        }

        /// <summary>
        /// If the lease is never disposed, the finalizer still returns the session and releases the
        /// slot.
        /// </summary>
        ~SshPooledConnection() => Dispose();

        public void MarkBad() => this.isBad = true;

        /// <summary>
        /// Any exception marks the lease bad, including non-SSH ones such as cancellation, so that
        /// session is never put back in the pool.
        /// </summary>
        public async Task<T> RunAsync<T>(Func<SshSession, Task<T>> runAsync)
        {
            try
            {
                try
                {
                    return await runAsync(this.session).ConfigureAwait(false);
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
            catch
            {
                this.MarkBad();
                throw;
            }
        }

        public async Task RunAsync(Func<SshSession, Task> runAsync)
        {
            try
            {
                try
                {
                    await runAsync(this.session).ConfigureAwait(false);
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
            catch
            {
                this.MarkBad();
                throw;
            }
        }

        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;
            try
            {
                if (this.isBad)
                {
                    this.session.Dispose();
                }
                else
                {
                    this.pool.connections.Add(this.session);
                }
            }
            finally
            {
                // The slot is released even if disposing the session throws. SuppressFinalize
                // stops the finalizer from repeating this work.
                this.pool.semaphore.Release();
                GC.SuppressFinalize(this);
            }
        }
    }
}
