/*
 * Pools SSH sessions to one host. `semaphore` caps how many sessions are checked out at once at
 * maxConnections. Idle sessions wait in a ConcurrentBag. ConnectAsync takes a slot, then reuses an
 * idle session or opens a new one; the returned SshPooledConnection gives both back on Dispose.
 * File streams also take a slot from `streamSemaphore`, sized one below the limit, so open streams
 * alone can never hold every session.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshConnectionPool : IDisposable
    {
        /// <summary>
        /// Counts checked-out sessions; it is released by SshPooledConnection.Dispose, or here when
        /// connecting fails.
        /// </summary>
        internal readonly SemaphoreSlim semaphore;
        /// <summary>
        /// Sized maxConnections - 1: with 4 connections at most 3 streams are open at once. With 1
        /// it starts at 0, and with 0 the constructor throws.
        /// </summary>
        internal readonly SemaphoreSlim streamSemaphore;
        /// <summary>
        /// Idle sessions returned by SshPooledConnection.Dispose when not marked bad.
        /// </summary>
        internal readonly ConcurrentBag<SshSession> connections = new ConcurrentBag<SshSession>();
        private readonly Func<SshHostAddress> getHost;
        private readonly Func<SshCredentials> getCredentials;

        public SshConnectionPool(int maxConnections, Func<SshHostAddress> getHost, Func<SshCredentials> getCredentials)
        {
            this.semaphore = new SemaphoreSlim(maxConnections);
            this.streamSemaphore = new SemaphoreSlim(maxConnections - 1);
            this.getHost = getHost;
            this.getCredentials = getCredentials;
        }

        /// <summary>
        /// The slot is taken before the bag is checked, so a taken idle session or a new session
        /// always has a slot behind it.
        /// </summary>
        internal async Task<SshPooledConnection> ConnectAsync(CancellationToken cancellationToken)
        {
            await this.semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (this.connections.TryTake(out var existingConnection))
                return new SshPooledConnection(this, existingConnection);

            SshSession session;
            try
            {
                try
                {
                    session = await SshSession.ConnectAsync(this.getHost(), this.getCredentials(), cancellationToken).ConfigureAwait(false);
                }
                catch (SftpException ex)
                {
                    throw new SshAgentException(ex);
                }
                catch (SshException ex)
                {
                    throw new SshAgentException(ex);
                }
            }
            catch
            {
                this.semaphore.Release();
                throw;
            }

            return new SshPooledConnection(this, session);
        }

        internal async Task<Stream> OpenFileAsync(string fileName, FileAccess fileAccess, FileMode fileMode, PosixFileMode? permissions, CancellationToken cancellationToken)
        {
            await this.streamSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var connection = await ConnectAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The permissions overload is used only when a mode was supplied.
                    Stream stream = await connection.RunAsync(session =>
                        permissions.HasValue ? session.Sftp.OpenAsync(fileName, fileAccess, fileMode, permissions.Value) : session.Sftp.OpenAsync(fileName, fileAccess, fileMode)
                    ).ConfigureAwait(false);

                    // On success, the stream slot and the connection both pass to SshAgentStream,
                    // which releases them on dispose.
                    return new SshAgentStream(stream, connection, this.streamSemaphore);
                }
                catch
                {
                    // RunAsync has already marked the connection bad on failure, so this disposes
                    // the session and frees its pool slot.
                    connection.Dispose();
                    throw;
                }
            }
            catch
            {
                this.streamSemaphore.Release();
                throw;
            }
        }

        /// <summary>
        /// Only idle sessions are disposed; sessions checked out at this moment are not in the bag.
        /// Errors are swallowed so the remaining cleanup still runs.
        /// </summary>
        public void Dispose()
        {
            while (this.connections.TryTake(out var connection))
            {
                try
                {
                    connection.Dispose();
                }
                catch { }
            }

            try { this.semaphore.Dispose(); } catch { }
            try { this.streamSemaphore.Dispose(); } catch { }
        }
    }
}
