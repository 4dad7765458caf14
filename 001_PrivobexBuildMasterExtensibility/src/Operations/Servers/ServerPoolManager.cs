/*
 * Hands servers out to executions, with one TokenPool per pool name. AcquireServerAsync names the
 * pool by the token, else the role, else "_AllServers", and creates the pool on first use. A pool
 * grants the first listed server in the role that is free or already held by the same execution;
 * otherwise it queues the execution and returns a pending task. Releasing drops holds and queue
 * entries, then NotifyWaiting gives free servers to waiters in queue order. Server lists are read
 * from the database on every call, and holds are kept per pool, so one server can be held in two
 * pools at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Servers
{
    public static class ServerPoolManager
    {
        /// <summary>
        /// Names compare case-insensitively, so "Build" and "build" share a pool; every access
        /// locks this dictionary.
        /// </summary>
        private static Dictionary<string, TokenPool> PoolsByToken = new Dictionary<string, TokenPool>(StringComparer.OrdinalIgnoreCase);

        public static Task<ServerInfo> AcquireServerAsync(string token, string roleName, IOperationExecutionContext context, ILogger log)
        {
            // With a null token and role "Web" the pool is named "Web"; the role still filters
            // servers separately. A null log becomes Logger.Null, so later code logs without null
            // checks.
            return AcquireInternalAsync(
                AH.CoalesceString(token, roleName, "_AllServers"),
                roleName,
                context,
                log ?? Logger.Null
            );
        }

        private static Task<ServerInfo> AcquireInternalAsync(string token, string roleName, IOperationExecutionContext context, ILogger log)
        {
            // Lookup and creation happen under one lock, so callers using the same name get one
            // pool. AcquireAsync, including its database reads, also runs inside this lock, so
            // acquisitions across all pools take turns.
            lock (PoolsByToken)
            {
                var pool = PoolsByToken.GetValueOrDefault(token);
                if (pool == null)
                {
                    pool = new TokenPool(token);
                    PoolsByToken.Add(token, pool);
                }

                return pool.AcquireAsync(roleName, context, log);
            }
        }
        /// <summary>
        /// Releases what the execution holds in the pool of that name (the token, or the role name when
        /// acquired without one) and drops its wait there, so the next waiter is served.
        /// </summary>
        public static void ReleaseServer(IOperationExecutionContext context, string name)
        {
            // The name must match the pool name used on acquire; an unknown name does nothing, and
            // the pool's bool result is not used.
            lock (PoolsByToken)
                PoolsByToken.GetValueOrDefault(name)?.ReleaseAllForExecution(context.ExecutionId);
        }

        /// <summary>
        /// The servers of the role that are held in any pool.
        /// </summary>
        public static IEnumerable<ServerInfo> GetAcquisitionsForRole(string roleName)
        {
            lock (PoolsByToken)
                return PoolsByToken.Values.SelectMany(p => p.GetAcquired(roleName)).Distinct().ToList();
        }
    }

    public sealed class TokenPool
    {
        /// <summary>
        /// Maps each held server to the execution id that holds it, so each server has at most one
        /// holder in this pool.
        /// </summary>
        private Dictionary<ServerInfo, int> acquired = new Dictionary<ServerInfo, int>();
        /// <summary>
        /// Waiters in arrival order, at most one per execution id.
        /// </summary>
        private List<QueuedExecutionInfo> queued = new List<QueuedExecutionInfo>();
        private readonly object syncLock = new object();

        public TokenPool(string token)
        {
            if (string.IsNullOrEmpty(token))
                throw new ArgumentNullException(nameof(token));

            this.Token = token;
        }

        public string Token { get; }

        public Task<ServerInfo> AcquireAsync(string roleName, IOperationExecutionContext context, ILogger log)
        {
            // Get all possible servers
            var servers = GetServers(roleName, log);

            // The server list is read before syncLock is taken, so the database query does not
            // hold syncLock.
            lock (this.syncLock)
            {
                // The first match in list order wins. With servers A and B, A held by 7 and B
                // free, execution 9 gets B. If A were free and B held by 7, execution 7 would get
                // A as a second hold.
                foreach (var server in servers)
                {
                    int executionId;
                    if (!this.acquired.TryGetValue(server, out executionId))
                    {
                        this.acquired[server] = context.ExecutionId;
                        return Task.FromResult(server);
                    }
                    else if (executionId == context.ExecutionId)
                    {
                        return Task.FromResult(server);
                    }
                }

                // An execution that is already waiting gets its existing pending task back instead
                // of a second queue entry.
                var q = this.queued.FirstOrDefault(i => i.ExecutionId == context.ExecutionId);
                if (q != null)
                    return q.Task;

                // RoleName is kept so that NotifyWaiting offers this waiter only servers from that
                // role.
                q = new QueuedExecutionInfo(context.ExecutionId, context.CancellationToken) { RoleName = roleName };
                this.queued.Add(q);
                return q.Task;
            }
        }

        public IEnumerable<ServerInfo> GetAcquired(string roleName)
        {
            var servers = GetServers(roleName, Logger.Null);
            lock (this.syncLock)
                return servers.Where(this.acquired.ContainsKey).ToList();
        }

        public bool ReleaseSingle(ServerInfo server)
        {
            lock (syncLock)
            {
                // It does not check which execution holds the server, and removing a server that
                // is not held changes nothing.
                this.acquired.Remove(server);

                if (this.queued.Count > 0)
                    NotifyWaiting();

                // True while the pool still has holds or waiters.
                return this.acquired.Count > 0 || this.queued.Count > 0;
            }
        }
        public bool ReleaseAllForExecution(int executionId)
        {
            lock (this.syncLock)
            {
                // Keys are collected first because a Dictionary cannot be changed while it is
                // being enumerated.
                var keysToRemove = new List<ServerInfo>();
                foreach (var pair in this.acquired)
                {
                    if (pair.Value == executionId)
                        keysToRemove.Add(pair.Key);
                }

                foreach (var key in keysToRemove)
                    this.acquired.Remove(key);

                var queueToRemove = new List<QueuedExecutionInfo>();
                foreach (var info in this.queued)
                {
                    if (info.ExecutionId == executionId)
                        queueToRemove.Add(info);
                }

                foreach (var info in queueToRemove)
                {
                    this.queued.Remove(info);
                }

                // Waiters are notified only after this execution's holds and queue entries are
                // gone, so freed servers are not handed back to it.
                if (this.queued.Count > 0)
                    NotifyWaiting();

                return this.acquired.Count > 0 || this.queued.Count > 0;
            }
        }

        private sealed class QueuedExecutionInfo
        {
            /// <summary>
            /// Only TrySet calls touch this, so the first of result, failure or cancellation wins
            /// and later calls are ignored.
            /// </summary>
            private TaskCompletionSource<ServerInfo> tcs = new TaskCompletionSource<ServerInfo>();

            public QueuedExecutionInfo(int executionId, CancellationToken cancellationToken)
            {
                this.ExecutionId = executionId;

                // If the token is already canceled, Register runs the callback at once.
                cancellationToken.Register(this.SetCanceled);
            }

            public int ExecutionId { get; }

            public string RoleName { get; set; }

            public Task<ServerInfo> Task => this.tcs.Task;

            public void SetComplete(ServerInfo server)
            {
                // Completing on a pool thread keeps the waiter's continuations from running inside
                // syncLock on this thread.
                System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetResult(server));
            }

            public void SetException(Exception ex)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetException(ex));
            }

            private void SetCanceled()
            {
                System.Threading.Tasks.Task.Factory.StartNew(() => this.tcs.TrySetCanceled());
            }
        }

        /// <summary>
        /// Must be called under syncLock. Each waiter is offered only servers in the role it asked for.
        /// </summary>
        private void NotifyWaiting()
        {
            // This checks the whole system, not a role: if servers exist but none are in a
            // waiter's role, that waiter stays queued.
            var servers = GetServers(null, Logger.Null);
            if (servers.Count == 0)
            {
                // Every waiter fails and the queue is emptied.
                foreach (var q in this.queued)
                    q.SetException(new InvalidOperationException("There are no servers in the system."));

                this.queued.Clear();
                return;
            }

            var toRemove = new List<QueuedExecutionInfo>();

            // Earlier waiters pick first. A server is entered in acquired before the next waiter
            // is checked, so it is never granted twice.
            foreach (var q in this.queued)
            {
                foreach (var server in GetServers(q.RoleName, Logger.Null))
                {
                    if (!this.acquired.ContainsKey(server))
                    {
                        this.acquired[server] = q.ExecutionId;
                        toRemove.Add(q);
                        q.SetComplete(server);
                        break;
                    }
                }
            }

            // Waiters are removed after the loop because the list cannot change during foreach.
            foreach (var q in toRemove)
                this.queued.Remove(q);
        }

        private static IList<ServerInfo> GetServers(string roleName, ILogger log)
        {
            var allServers = new Context(false).Servers_GetServers((YNIndicator)false)
                .Select(s => new ServerInfo(s));

            if (string.IsNullOrEmpty(roleName))
            {
                // A null or empty role means every server.
                log.LogDebug("Role not specified, using all servers...");
                return allServers.ToList();
            }
            else
            {
                log.LogDebug($"Role was specified, using servers from role {roleName}...");
                // Role names match case-insensitively, and the first matching role is used.
                var role = new Context(false).ServerRoles_GetServerRoles().Where(r => string.Equals(r.ServerRole_Name, roleName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // The ids go into a hash set for quick lookup, and the filter keeps the database
                // order of allServers.
                var serverIds = new Context(false).ServerRoles_GetServerRoleServers(role.ServerRole_Id).Select(s => s.Server_Id).ToHashSet();

                return allServers.Where(s => serverIds.Contains(s.Id)).ToList();
            }
        }
    }
}
