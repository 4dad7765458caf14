using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// Manages a pool of pooled connections.
    /// </summary>
    /// <typeparam name="TEndpoint">Type of connection target</typeparam>
    /// <typeparam name="TConnection">Type of connection</typeparam>
    internal sealed class ClientConnectionPool<TEndpoint, TConnection>
        where TConnection : class, INotifyConnectionClosed
    {
        /// <summary>
        /// Tokens increase by one per connection opened and are never reused, so a stale token from
        /// a removed connection matches nothing.
        /// </summary>
        private int nextToken;
        private Dictionary<TEndpoint, OpenConnection> connections = new Dictionary<TEndpoint, OpenConnection>();
        private Timer idleTimer;
        private Func<TEndpoint, TConnection> openConnection;

        /// <summary>
        /// Initializes a new <see cref="ClientConnectionPool{TEndpoint,TConnection}"/> object.
        /// </summary>
        /// <param name="openConnection">Callback that opens a connection.</param>
        public ClientConnectionPool(Func<TEndpoint, TConnection> openConnection)
        {
            if (openConnection == null)
                throw new ArgumentNullException(nameof(openConnection));

            this.openConnection = openConnection;
            this.IdleTimeout = new TimeSpan(0, 0, 30);
        }

        /// <summary>
        /// Gets or sets the amount of time connections that are not actively in use should remain connected
        /// before they are disconnected.
        /// </summary>
        public TimeSpan IdleTimeout { get; set; }

        /// <summary>
        /// Acquires a connection to the specified endpoint.
        /// </summary>
        /// <param name="endpoint">Endpoint to connect to.</param>
        /// <returns>Handle to acquired connection.</returns>
        public IPooledConnection<TConnection> AcquireConnection(TEndpoint endpoint)
        {
            if (endpoint == null)
                throw new ArgumentNullException(nameof(endpoint));

            lock (connections)
            {
                // An existing entry is shared: its count goes up and any pending idle mark is
                // cleared so the idle sweep will not close it.
                if (connections.TryGetValue(endpoint, out var openConnection))
                {
                    openConnection.ReferenceCount++;
                    openConnection.IdleSince = null;
                    return openConnection;
                }

                // The connection is opened while the lock is held, so other callers for any
                // endpoint wait until this open returns or throws; if it throws, nothing is added
                // and the token is not advanced.
                var connection = this.openConnection(endpoint);
                // The handler is attached before the entry is added, and the same lock guards the
                // handler's removal, so a close raised during setup is processed only after the
                // entry exists.
                connection.ConnectionClosed += this.HandleConnectionClosed;
                openConnection = new OpenConnection
                {
                    ReferenceCount = 1,
                    Token = this.nextToken,
                    Connection = connection
                };
                this.connections.Add(endpoint, openConnection);
                this.nextToken++;

                return openConnection;
            }
        }
        /// <summary>
        /// Releases the connection associated with the specified token.
        /// </summary>
        /// <param name="token">Connection identifier.</param>
        public void ReleaseConnection(int token)
        {
            // start a task to free the connection, because it could be blocked while waiting for its
            // reader/writer thread to finish up, which should only take a few milliseconds
            Task.Factory.StartNew(this.ReleaseClientInternal, token);
        }

        private void ReleaseClientInternal(object state)
        {
            var token = (int)state;

            lock (this.connections)
            {
                // get the connection associated with the token
                KeyValuePair<TEndpoint, OpenConnection> connection;
                // A token with no matching entry, for example one already closed and removed,
                // makes the release a no-op.
                try
                {
                    connection = this.connections.First(p => p.Value.Token == token);
                }
                catch
                {
                    return;
                }

                // decrement the reference count
                connection.Value.ReferenceCount--;
                // Only the release that brings the count to zero marks the entry idle; a later
                // acquire clears the mark again.
                if (connection.Value.ReferenceCount == 0)
                {
                    // if no longer being used, mark the idle time and start the idle timer if necessary
                    connection.Value.IdleSince = DateTime.UtcNow;
                    // One shared one-shot timer serves all idle entries; it is created only when
                    // none is running, so an entry idled later may wait up to nearly two timeouts
                    // before closing.
                    if (this.idleTimer == null)
                        this.idleTimer = new Timer(this.DisconnectIdle, null, this.IdleTimeout, TimeSpan.FromMilliseconds(-1));
                }
            }
        }
        /// <summary>
        /// Runs on a timer thread and closes every entry idle for at least IdleTimeout, then either
        /// rearms the timer or disposes it.
        /// </summary>
        private void DisconnectIdle(object state)
        {
            lock (this.connections)
            {
                var now = DateTime.UtcNow;

                // enumerate over idle connections and disconnect them
                foreach (var connection in this.connections.Where(p => (p.Value.IdleSince != null) && (now.Subtract(p.Value.IdleSince.Value) >= this.IdleTimeout)).ToList())
                {
                    // Dispose failures are swallowed so one broken connection does not stop the
                    // rest from being removed.
                    try
                    {
                        connection.Value.Connection.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        connection.Value.Connection.ConnectionClosed -= this.HandleConnectionClosed;
                    }
                    catch
                    {
                    }

                    this.connections.Remove(connection.Key);
                }

                // if we are still keeping at least one connection open, we need the idle timer to keep running,
                // or else we dispose of it
                if (this.connections.Values.Any(c => c.IdleSince != null))
                {
                    this.idleTimer.Change(this.IdleTimeout, TimeSpan.FromMilliseconds(-1));
                }
                else
                {
                    this.idleTimer.Dispose();
                    this.idleTimer = null;
                }
            }
        }
        /// <summary>
        /// Raised when the other side closes a connection; the entry is removed even if callers
        /// still hold it, so their later release finds no token and does nothing.
        /// </summary>
        private void HandleConnectionClosed(object sender, EventArgs e)
        {
            lock (this.connections)
            {
                // find the open connection entry (if any) that corresponds to the connection that was closed
                var connection = this.connections.FirstOrDefault(p => p.Value.Connection == sender);
                // FirstOrDefault yields a default pair when nothing matches; a null key marks that
                // case, which for value-type endpoints is never true.
                if (connection.Key != null)
                {
                    try
                    {
                        connection.Value.Connection.ConnectionClosed -= this.HandleConnectionClosed;
                    }
                    catch
                    {
                    }

                    this.connections.Remove(connection.Key);
                }
            }
        }

        private sealed class OpenConnection : IPooledConnection<TConnection>
        {
            public TConnection Connection { get; set; }
            public int ReferenceCount { get; set; }
            public int Token { get; set; }
            public DateTime? IdleSince { get; set; }
        }
    }
}
