/*
 * Connects to a PowerShell agent and exposes its client through the AgentConnection service
 * lookup. The constructor builds connection info from the agent's WSMan URL when one is set,
 * otherwise from its server name, passing username and password credentials when the agent has
 * them. The client sits behind a LazyDisposableAsync built from a sync and an async connect
 * delegate. A restart is requested through a remote method call. Completion is then detected by
 * probing with a fresh connection, after which the client wrapper is replaced.
 */
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.PowerShell;
using Privobex.Extensions.Credentials;

namespace Privobex.BuildMaster.Extensibility.Agents.PowerShell
{
    internal sealed class PowerShellAgentConnection : AgentConnection
    {
        private LazyDisposableAsync<PowerShellAgentClient> client;
        private PowerShellConnectionInfo connectionInfo;

        public PowerShellAgentConnection(PowerShellAgent agent)
        {
            // `as` yields null for any other credential type, so the `?.` accesses below pass a
            // null user name and password.
            var credentials = agent.GetCredentials() as UsernamePasswordCredentials;
            // A null or empty URL means no WSMan URI is used; a non-empty URL that is not absolute
            // makes the Uri constructor throw UriFormatException.
            var wsmanUri = string.IsNullOrEmpty(agent.WSManUrl) ? null : new System.Uri(agent.WSManUrl, System.UriKind.Absolute);
            if (wsmanUri != null)
            {
                this.connectionInfo = PowerShellConnectionInfo.Create(wsmanUri, credentials?.UserName, credentials?.Password, agent.TempPath);
            }
            else
            {
                this.connectionInfo = PowerShellConnectionInfo.Create(agent.ServerName, credentials?.UserName, credentials?.Password, agent.TempPath);
            }

            this.client = new LazyDisposableAsync<PowerShellAgentClient>(
                () => PowerShellAgentClient.Connect(this.connectionInfo),
                () => PowerShellAgentClient.ConnectAsync(this.connectionInfo)
            );
        }

        public override string Endpoint => this.connectionInfo.EndpointUrl;

        internal PowerShellAgentClient Client => this.client.Value;

        /// <summary>
        /// An unrecognized service type completes with null rather than throwing.
        /// </summary>
        protected override Task<object> TryGetServiceInternalAsync(System.Type serviceType)
        {
            if (serviceType == typeof(IFileOperationsExecuter))
                return Task.FromResult<object>(this.Client.GetFileOps());
            if (serviceType == typeof(IRemoteProcessExecuter))
                return Task.FromResult<object>(this.Client);
            if (serviceType == typeof(IRemoteMethodExecuter) || serviceType == typeof(IRemoteJobExecuter))
                return Task.FromResult<object>(this.Client.GetRemoteService());
            return Task.FromResult<object>(null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.client.Dispose();
            }

            base.Dispose(disposing);
        }

        internal override async Task InitiateRestartAsync(System.TimeSpan gracePeriod, System.Threading.CancellationToken cancellationToken)
        {
            // The grace period is truncated to whole seconds, so 90.7 seconds is sent as 90.
            var result = await RemoteMethodExecuter.InvokeFuncAsync<string, int, string>(
                this.client.Value.GetRemoteService(),
                WindowsServerRestarter.InitiateShutdown,
                "BuildMaster plan requires a server restart.",
                (int)gracePeriod.TotalSeconds
            ).ConfigureAwait(false);

            // A non-empty string from the remote call is treated as the failure reason.
            if (!string.IsNullOrEmpty(result))
            {
                throw new Privobex.ExecutionEngine.Executer.ExecutionFailureException("Server restart failed: " + result);
            }
        }

        /// <summary>
        /// Any exception from the probe connect counts as "not finished yet", so callers can poll
        /// this repeatedly.
        /// </summary>
        internal override Task<bool> IsFinishedRestartingAsync(System.Threading.CancellationToken cancellationToken)
        {
            PowerShellAgentClient newClient = null;
            try
            {
                newClient = PowerShellAgentClient.Connect(this.connectionInfo);
                // Later access to Client goes through this new wrapper, which connects again
                // instead of using the one created before the restart.
                this.client = new LazyDisposableAsync<PowerShellAgentClient>(
                    () => PowerShellAgentClient.Connect(this.connectionInfo),
                    () => PowerShellAgentClient.ConnectAsync(this.connectionInfo)
                );
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
            finally
            {
                // The probe client only tests reachability and is disposed whether the connect
                // succeeded or not.
                newClient?.Dispose();
            }
        }
    }
}
