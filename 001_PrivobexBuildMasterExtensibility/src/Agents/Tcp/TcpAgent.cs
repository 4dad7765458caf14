/*
 * Exposes a remote agent process through several agent interfaces, with nearly every operation
 * sent as a command over one TCP client taken from a shared pool. GetClient creates that client on
 * first use under a lock and subscribes to its ConnectionClosed event, so a dropped connection is
 * cleared and the next call gets a fresh one from the pool. Dispose and the finalizer hand the
 * pool token back. File operations go to a separate executer that gets the agent's base working
 * directory lazily. An update runs in a fixed order: lock the agent, push extension changes, send
 * the zipped core, then poll until the agent answers again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    using Privobex.BuildMaster.Extensibility.Agents.Synchronous;

    [DisplayName("Self-hosted (TCP) Agent")]
    [Description("An agent running as a Windows Services on a remote server that BuildMaster communicates with using a lightweight binary TCP-based protocol.")]
    [CustomEditor(typeof(TcpAgentEditor))]
    public sealed class TcpAgent : AgentBase, IHostedAgent, IRemoteMethodExecuter, IRemoteCommandExecuter, IRemoteProcessExecuter<ITextDataProcess>, IRemoteProcessExecuter<IBinaryDataProcess>, IRemoteZip, IRemoteJobExecuter, IEnvironmentVariableAccessor
    {
        /// <summary>
        /// Used by the constructor as the initial PortNumber, so a new agent targets this port
        /// until the persisted value is loaded or set.
        /// </summary>
        public static readonly int DefaultPortNumber = 6468;

        /// <summary>
        /// Guards clientConnection and connectionToken together, so GetClient and
        /// InvalidateConnection never see one updated without the other.
        /// </summary>
        private readonly object connectionLock = new object();
        private RemoteFileOperationsExecuter fileOps;
        /// <summary>
        /// Pool token for the current connection, kept only so Dispose can return it to
        /// TcpAgentClientPool; null means nothing is held.
        /// </summary>
        private int? connectionToken;
        private TcpAgentClient clientConnection;
        private Lazy<string> baseWorkingDirectory;
        private bool disposed;

        public TcpAgent()
        {
            this.PortNumber = DefaultPortNumber;

            // The Lazy defers this call until the file executer first asks for the directory, then
            // caches the result for the life of this instance.
            this.baseWorkingDirectory = new Lazy<string>(() => this.InvokeFunc(() => LocalFileOperationsExecuter.Instance.GetBaseWorkingDirectory()));
            this.fileOps = new RemoteFileOperationsExecuter(this, () => this.baseWorkingDirectory.Value);
        }
        /// <summary>
        /// Runs only when Dispose was not called explicitly, so a pooled client still held is
        /// returned to the pool.
        /// </summary>
        ~TcpAgent()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// These settings are read only when GetClient creates a connection, so changing them does
        /// not affect an open connection until it closes and is cleared.
        /// </summary>
        [Persistent]
        public int PortNumber { get; set; }
        [Persistent]
        public string HostName { get; set; }
        [Persistent]
        public string SecurityToken { get; set; }
        [Persistent]
        public bool UseSsl { get; set; }
        [Persistent]
        public bool IgnoreCertificateErrors { get; set; }

        protected override string GetAgentStatusInternal(IHostedAgentContext context)
        {
            var hostedInfo = this.GetHostedAgentInfo(context);
            var curVersion = typeof(AgentBase).Assembly.GetName().Version;
            // First throws InvalidOperationException when the agent reports no core assembly with
            // this name, so a malformed reply becomes an exception rather than a status.
            var agentVersion = hostedInfo.CoreAssemblies.First(n => n.Name == "BuildMasterCore");

            // Checks run in order and the first match wins; for example, an agent reporting 3.9 is
            // Error, 4.5 against a local 4.3 is Error, and 4.2 against 4.3 is Outdated.
            if (agentVersion.Version < new Version(4, 0))
                return ServerStatus.Error;

            if (curVersion < agentVersion.Version)
                return ServerStatus.Error;

            if (curVersion > agentVersion.Version)
                return ServerStatus.Outdated;

            if (this.GetExtensionUpdates(context, hostedInfo).Any())
                return ServerStatus.Outdated; // should always be updated to the exact same assortment of extensions as the core

            if (hostedInfo.IsLocked)
                return ServerStatus.Locked; // updating

            return ServerStatus.Ready;
        }
        protected override TService GetAgentServiceInternal<TService>()
        {
            // Only file operations get a separate object; any other request is cast from this
            // agent, and "as" yields null for an interface the agent does not implement.
            if (typeof(TService) == typeof(IFileOperationsExecuter))
                return this.fileOps as TService;
            else
                return this as TService;
        }
        void IHostedAgent.Restart(IHostedAgentContext context)
        {
            this.GetClient().ExecuteCommand(new Restart());
        }
        void IHostedAgent.Update(IHostedAgentContext context, byte[] coreAssemblyZip)
        {
            var hostedInfo = this.GetHostedAgentInfo(context);

            var agentVersion = hostedInfo.CoreAssemblies.First(n => n.Name == "BuildMasterCore");
            // The same lower version bound as the status check, so an agent reported as Error for
            // being too old is refused here instead of half-updated.
            if (agentVersion.Version < new Version(4, 0))
                throw new InvalidOperationException("A pre-BuildMaster 4.0 agent cannot be automatically updated from within BuildMaster 4.");

            Logger.Debug("Locking for update...");
            this.GetClient().ExecuteCommand(new LockForUpdate());

            var updates = this.GetExtensionUpdates(context, hostedInfo);
            if (updates.Any())
            {
                Logger.Debug("Updating extensions...");
                // The three arrays are parallel, updates first and then deletions; with two
                // updates and one deletion, index 2 holds the deleted name, an empty byte array
                // and zero ticks.
                this.GetClient().ExecuteCommand(new UpdateExtensions
                {
                    ExtensionNames = updates.ToUpdate.Concat(updates.ToDelete).Select(e => e.Name).ToArray(),
                    ExtensionBytes = updates.ToUpdate.Select(e => File.ReadAllBytes(e.Path)).Concat(updates.ToDelete.Select(e => new byte[0])).ToArray(),
                    ExtensionDateTicks = updates.ToUpdate.Select(e => e.LastModifiedDate.Ticks).Concat(updates.ToDelete.Select(e => 0L)).ToArray()
                });
            }

            Logger.Debug("Updating core...");
            // this command will not complete because the agent shuts itself down in order to perform the update.
            // we will likely see a connection-related exception here, which is expected & ignorable.
            try
            {
                this.GetClient().ExecuteCommand(new UpdateCore
                {
                    ZippedCore = coreAssemblyZip
                });
            }
            catch
            {
            }

            // the above command should restart the agent; the easiest way to complete the update process is
            // to continually poll it for a response to the GetHostedAgentInfo call, which should return a
            // new, validated, update status when the agent is running again
            Logger.Debug("Restarting agent...");
            try
            {
                // 300 is a count in seconds passed to WaitForAgent; on timeout only an error is
                // logged, so Update returns normally.
                this.WaitForAgent(300);
            }
            catch (TimeoutException)
            {
                // UI will notify the user when the agent status changes for better or worse (hopefully better)
                Logger.Error("Error: Agent did not restart after 5 minutes - it may need to be manually updated or restarted.");
            }
        }
        private FullHostedAgentInfo GetHostedAgentInfo(IHostedAgentContext context)
        {
            // The cast throws InvalidCastException if the agent answers with any other result
            // type.
            return (FullHostedAgentInfo)this.GetClient().ExecuteCommand(new GetHostedAgentInfo());
        }
        IHostedAgentInfo IHostedAgent.GetHostedAgentInfo(IHostedAgentContext context)
        {
            return this.GetHostedAgentInfo(context);
        }
        string IRemoteCommandExecuter.ExecuteCommand(RemoteActionBase action, string commandName, string[] commandArgs)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            // The log callback passes each message the agent sends during the command to the
            // action's own log, and null names or arguments are replaced with empty values before
            // sending.
            var result = (ExecutePackagedCommand.PackagedResult)this.GetClient().ExecuteCommand(
                new ExecutePackagedCommand
                {
                    Action = action,
                    CommandName = commandName ?? string.Empty,
                    CommandArguments = commandArgs ?? new string[0],
                    DisableQueue = CoreExConfig.DisableAgentCommandQueue
                },
                (level, message) => action.Log(level, message)
            );

            // A remote failure comes back as data rather than as a fault on the connection, so it
            // is unwrapped and thrown here to surface as a local exception.
            if (result.Error != null)
                throw SoapExceptionWrapper.UnwrapException(result.Error);

            // Variables changed on the agent are copied back into the action context, overwriting
            // local values with the same key.
            foreach (var newVar in result.UpdatedVariables ?? Enumerable.Empty<KeyValuePair<string, string>>())
                action.Context.Variables[newVar.Key] = newVar.Value;

            return result.CommandResult;
        }
        bool IRemoteCommandExecuter.IsExecuting()
        {
            return false;
        }
        void IRemoteCommandExecuter.CancelCommand(int executionId)
        {
            try
            {
                // Failures are swallowed, so a cancel request to an unreachable agent has no
                // effect on the caller.
                this.InvokeAction(Actions.RemoteCommandExecution.RemoteCommandExecuter.CancelExecution, executionId);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Asks the agent to cancel the job with this id; as in CancelCommand, a failed request is ignored.
        /// </summary>
        private void CancelJob(Guid jobId)
        {
            try
            {
                this.InvokeAction(TcpAgentJobManager.CancelJob, jobId);
            }
            catch
            {
            }
        }
        ITextDataProcess IRemoteProcessExecuter<ITextDataProcess>.CreateProcess(AgentProcessStartInfo startInfo)
        {
            return this.GetClient().GetProcess(startInfo);
        }
        IBinaryDataProcess IRemoteProcessExecuter<IBinaryDataProcess>.CreateProcess(AgentProcessStartInfo startInfo)
        {
            return this.GetClient().GetBinaryProcess(startInfo);
        }
        void IRemoteZip.CreateZipFile(string sourcePath, string targetFileName)
        {
            this.GetClient().ExecuteCommand(new CreateZipFile { SourcePath = sourcePath, TargetFileName = targetFileName });
        }
        void IRemoteZip.ExtractZipFile(string sourceFileName, string targetPath, bool overwrite)
        {
            this.GetClient().ExecuteCommand(new ExtractZipFile { SourceFileName = sourceFileName, TargetPath = targetPath, Overwrite = overwrite });
        }
        /// <summary>
        /// disposed is set before the token is released so that a ConnectionClosed event raised
        /// from here on is ignored by InvalidateConnection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.disposed = true;

            if (this.connectionToken != null)
            {
                TcpAgentClientPool.ReleaseClient(this.connectionToken.Value);
                this.connectionToken = null;
            }

            base.Dispose(disposing);
        }

        private TcpAgentClient GetClient()
        {
            lock (this.connectionLock)
            {
                // The client is created only when none is cached; after InvalidateConnection
                // clears it, the next call obtains a new client from the pool.
                if (this.clientConnection == null)
                {
                    var connectionInfo = TcpAgentClientPool.GetClient(this.HostName, this.PortNumber, this.SecurityToken, this.UseSsl, this.IgnoreCertificateErrors);
                    // Subscribing here is what lets a dropped connection reset the cached client
                    // instead of failing every later command.
                    connectionInfo.Connection.ConnectionClosed += this.InvalidateConnection;
                    this.clientConnection = connectionInfo.Connection;
                    this.connectionToken = connectionInfo.Token;
                }

                return this.clientConnection;
            }
        }
        private void InvalidateConnection(object sender, EventArgs e)
        {
            if (this.disposed)
                return;

            lock (this.connectionLock)
            {
                this.clientConnection = null;
                this.connectionToken = null;
            }
        }
        private void WaitForAgent(int timeout)
        {
            // let's wait for the agent to shut down, before attempting a reconnection
            Thread.Sleep(4000);

            // poll the agent with a simple command until it responds again or the timeout (in seconds) is reached
            var isFinished = false;
            // The counter starts at 4 to account for the seconds already slept; with a timeout of
            // 300 the loop makes at most 296 polls, one second apart.
            var i = 4;
            while (!isFinished)
            {
                if (i >= timeout)
                    throw new TimeoutException();

                Thread.Sleep(1000);

                try
                {
                    // Any exception, such as a refused connection while the agent restarts, counts
                    // as not yet ready and the loop tries again.
                    this.GetClient().ExecuteCommand(new GetHostedAgentInfo());
                    isFinished = true;
                }
                catch
                {
                }

                i++;
            }
        }

        object IRemoteMethodExecuter.InvokeMethod(MethodBase method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException("method");

            // The result of the remote call is returned unchanged, and parameters may be null
            // since only the method is checked.
            return this.GetClient().ExecuteCommand(
                new InvokeMethod
                {
                    TargetObject = instance,
                    Method = method,
                    Arguments = parameters
                }
            );
        }
        Task<object> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            if (job == null)
                throw new ArgumentNullException("job");

            // The id is set before the task starts so the cancellation callback always has a value
            // to send with CancelJob.
            job.JobId = Guid.NewGuid();
            return Task.Factory.StartNew(() =>
            {
                // Disposing the registration when the command returns means a cancellation
                // arriving after the job finished sends no cancel request.
                using (cancellationToken.Register(() => this.CancelJob(job.JobId.Value)))
                    return this.GetClient().ExecuteCommand(new RunJob { Job = job });
            }, cancellationToken);
        }
        public override AgentDescription GetAgentDescription()
        {
            return new AgentDescription("bmx" + (this.UseSsl ? "s" : "") + "://" + this.HostName + ":" + this.PortNumber + "/", !string.IsNullOrEmpty(this.SecurityToken));
        }
        string IEnvironmentVariableAccessor.GetVariableValue(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // The lookup is passed to InvokeFunc, as is the working-directory lookup in the
            // constructor, rather than calling Environment directly.
            return this.InvokeFunc<string, string>(Environment.GetEnvironmentVariable, name);
        }
    }
}
