/*
 * Agent connection over a PrivobexAgentClient that connects only when needed, on a service request
 * or a restart, using the stored isolation flag and credentials. It acts as its own process, job
 * and method executer by forwarding to the client, and it creates a new
 * RemoteFileOperationsExecuter for each file-operations request. A restart runs
 * WindowsServerRestarter.InitiateShutdown on the agent through this connection;
 * IsFinishedRestartingAsync then reports completion once a new connect attempt succeeds.
 */
using System;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Also implements the remote executer interfaces, so TryGetServiceInternalAsync can return the
    /// connection itself for them.
    /// </summary>
    internal sealed class TcpAgentConnection : AgentConnection, IRemoteProcessExecuter, IRemoteJobExecuter, IRemoteMethodExecuter
    {
        private readonly PrivobexAgentClient client;
        private bool disposed;

        /// <summary>
        /// Isolation flag and credentials are passed to every ConnectAsync call, including
        /// reconnects after a restart.
        /// </summary>
        private readonly bool isolated;
        private readonly string userName;
        private readonly SecureString password;

        public TcpAgentConnection(PrivobexAgentClient client, bool isolated, string userName, SecureString password)
        {
            this.client = client;
            this.isolated = isolated;
            this.userName = userName;
            this.password = password;
        }

        public override string Endpoint => this.client.Endpoint.HostName + ":" + this.client.Endpoint.Port;
        /// <summary>
        /// Null when the client is null or has no protocol version.
        /// </summary>
        public int? ProtocolVersion => this.client?.ProtocolVersion;

        /// <summary>
        /// Connects first when the client is disconnected, so any service returned here uses a live
        /// connection.
        /// </summary>
        protected override async Task<object> TryGetServiceInternalAsync(Type serviceType)
        {
            if (!this.client.IsConnected)
                await this.client.ConnectAsync(this.isolated, this.userName, this.password).ConfigureAwait(false);

            // Returns a new file executer on each request; the three interface cases return this
            // instance.
            if (serviceType == typeof(IFileOperationsExecuter))
                return new Privobex.Agents.RemoteFileOperationsExecuter(this.client);
            else if (serviceType == typeof(IRemoteProcessExecuter))
                return (IRemoteProcessExecuter)this;
            else if (serviceType == typeof(IRemoteJobExecuter))
                return (IRemoteJobExecuter)this;
            else if (serviceType == typeof(IRemoteMethodExecuter))
                return (IRemoteMethodExecuter)this;

            // Null signals an unsupported service type.
            return null;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                this.client.Dispose();
                this.disposed = true;
            }
        }

        /// <summary>
        /// Reads the variable from the agent's process environment, not the local one; an empty
        /// name is rejected just like null.
        /// </summary>
        Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            return RemoteMethodExecuter.InvokeFuncAsync(this.client, Environment.GetEnvironmentVariable, name);
        }
        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo) => this.client.CreateProcess(startInfo);
        Task<object> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken) => this.client.ExecuteJobAsync(job);
        Task<object> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object instance, object[] parameters) => this.client.InvokeMethodAsync(method, instance, parameters);

        /// <summary>
        /// A null or empty result from the remote call means the restart was accepted, which
        /// includes a shutdown already in progress; any message is raised as an execution failure.
        /// The grace period is cut to whole seconds, e.g. 90.7 seconds becomes 90.
        /// </summary>
        internal override async Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
        {
            if (!this.client.IsConnected)
                await this.client.ConnectAsync(this.isolated, this.userName, this.password).ConfigureAwait(false);

            // Passes this connection as the executer, so the call goes through the client's
            // InvokeMethodAsync and runs on the agent.
            string result = await RemoteMethodExecuter.InvokeFuncAsync(
                this,
                WindowsServerRestarter.InitiateShutdown,
                "BuildMaster plan requires a server restart.",
                (int)gracePeriod.TotalSeconds
            ).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(result))
                throw new ExecutionFailureException("Server restart failed: " + result);
        }
        /// <summary>
        /// A successful connect means the agent is back. Timeout, processing-error and refused
        /// connection failures, and socket errors, mean it is still restarting; any other
        /// connection error propagates.
        /// </summary>
        internal override async Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
        {
            try
            {
                await this.client.ConnectAsync(this.isolated, this.userName, this.password).ConfigureAwait(false);
                return true;
            }
            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.Timeout || ex.Reason == AgentConnectionError.ProcessingError || ex.Reason == AgentConnectionError.Refused)
            {
                return false;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }
    }
}
