/*
 * Connects the server to a self-hosted agent over a binary TCP protocol, taking a pooled client
 * lazily and sending it typed commands for file operations, remote method calls, jobs, processes,
 * environment lookups and in-place updates. GetClient caches one connection under a lock, and
 * InvalidateConnection clears that cache when the connection reports it closed, so the next call
 * fetches a fresh client from the pool. The pool token kept with the connection is handed back to
 * the pool on disposal. Updating sends LockForUpdate, then extension changes, then the core, and
 * afterwards polls until the agent answers again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    [DisplayName("Legacy (Self-hosted) Agent")]
    [Description("An agent running as a Windows Services on a remote server that BuildMaster communicates with using a lightweight binary TCP-based protocol.")]
    [CustomEditor(typeof(TcpAgentEditor))]
    public sealed class LegacyTcpAgent : BuildMasterAgent, IHostedLegacyAgent, IRemoteMethodExecuter, IRemoteProcessExecuter, IRemoteJobExecuter
    {
        public static readonly int DefaultPortNumber = 6468;

        /// <summary>
        /// Guards clientConnection and connectionToken together, so a reader never sees one without
        /// the other.
        /// </summary>
        private readonly object connectionLock = new object();
        private LegacyRemoteFileOperationsExecuter fileOps;
        /// <summary>
        /// Key the pool returned with the current client; Dispose needs it to release that client
        /// back to TcpAgentClientPool.
        /// </summary>
        private int? connectionToken;
        private TcpAgentClient clientConnection;
        private Lazy<string> baseWorkingDirectory;
        private bool disposed;

        public LegacyTcpAgent()
        {
            this.PortNumber = DefaultPortNumber;
            // The lambda runs only on first use of Value, so constructing the agent makes no
            // remote call; the directory is then fetched once on the agent and reused.
            this.baseWorkingDirectory = new Lazy<string>(
                () => this.InvokeFunc(() => LocalFileOperationsExecuter.Instance.GetBaseWorkingDirectory())
            );

            // The file executer gets a delegate rather than a string, so reading the base
            // directory is put off until a file operation needs it.
            this.fileOps = new LegacyRemoteFileOperationsExecuter(
                this,
                () => this.baseWorkingDirectory.Value
            );
        }

        /// <summary>
        /// If the agent was never disposed, the finalizer still hands any held pool token back.
        /// </summary>
        ~LegacyTcpAgent()
        {
            this.Dispose(false);
        }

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

        public override RichDescription GetDescription() => new RichDescription("bmx" + (this.UseSsl ? "s" : "") + "://" + this.HostName + ":" + this.PortNumber + "/");

        protected override object GetAgentServiceInternal(Type service)
        {
            if (service == typeof(IFileOperationsExecuter))
                return this.fileOps;
            else if (service.IsAssignableFrom(typeof(LegacyTcpAgent)))
                return this;
            return null;
        }

        void IHostedLegacyAgent.Update(
            IHostedAgentContext context,
            byte[] coreAssemblyZip,
            IEnumerable<ExtendedFileEntryInfo> toUpdate,
            IEnumerable<ExtendedFileEntryInfo> toDelete
        )
        {
            // First throws if the agent reports no assembly named BuildMasterCore, so such agents
            // fail here as well.
            if (GetHostedAgentInfo(context).CoreAssemblies.First(n => n.Name == "BuildMasterCore").Version < new Version(4, 0))
                throw new InvalidOperationException("A pre-BuildMaster 4.0 agent cannot be automatically updated.");

            Logger.Debug("Locking for update...");
            this.GetClient().ExecuteCommand(new LockForUpdate());
            if (toUpdate.Any() || toDelete.Any())
            {
                Logger.Debug("Updating extensions...");
                this.GetClient().ExecuteCommand(
                    new UpdateExtensions()
                    {
                        ExtensionNames = toUpdate.Concat(toDelete).Select(e => e.Name).ToArray(),
                        ExtensionBytes = toUpdate.Select(e => System.IO.File.ReadAllBytes(e.Path)).Concat(
                            toDelete.Select(e => new byte[0])
                        ).ToArray(),
                        ExtensionDateTicks = toUpdate.Select(e => e.LastModifiedDate.Ticks).Concat(
                            toDelete.Select(e => (long)0)
                        ).ToArray()
                    }
                );
            }

            /* core is always updated */
            Logger.Debug("Updating core...");

            try
            {
                this.GetClient().ExecuteCommand(
                    new UpdateCore()
                    {
                        ZippedCore = coreAssemblyZip
                    }
                );
            }
            catch
            {
                /* oddly, the legacy agent will kill the app domain and maybe create a deadlock during updates, so just swallow
                 * any errors that get thrown */
            }

            Logger.Debug("Restarting agent...");
            try
            {
                // A 300-second timeout is only logged, so Update returns normally even if the
                // agent never comes back.
                this.WaitForAgent(300);
            }
            catch (TimeoutException)
            {
                Logger.Error("Error: Agent did not restart after 5 minutes - it may need to be manually updated or restarted.");
            }
        }
        private FullHostedAgentInfo GetHostedAgentInfo(IHostedAgentContext context)
        {
            return (FullHostedAgentInfo)this.GetClient().ExecuteCommand(new GetHostedAgentInfo());
        }
        IHostedAgentInfo IHostedLegacyAgent.GetHostedAgentInfo(IHostedAgentContext context)
        {
            return this.GetHostedAgentInfo(context);
        }

        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo)
        {
            return this.GetClient().GetProcess(startInfo);
        }

        protected override void Dispose(bool disposing)
        {
            // Set before releasing, so a ConnectionClosed event raised afterwards leaves the
            // fields alone.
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
                if (this.clientConnection == null)
                {
                    // This runs only when nothing is cached, either on the first call or after
                    // InvalidateConnection cleared the cache.
                    var connection = TcpAgentClientPool.GetClient(
                        this.HostName,
                        this.PortNumber,
                        this.SecurityToken,
                        this.UseSsl,
                        this.IgnoreCertificateErrors
                    );
                    // Subscribing here means a dropped connection clears the cache instead of
                    // being reused.
                    connection.Connection.ConnectionClosed += this.InvalidateConnection;

                    this.clientConnection = connection.Connection;
                    this.connectionToken = connection.Token;
                }

                return this.clientConnection;
            }
        }
        private void InvalidateConnection(object sender, EventArgs e)
        {
            // After disposal, closed-connection events are ignored.
            if (this.disposed) return;

            lock (this.connectionLock)
            {
                this.clientConnection = null;
                this.connectionToken = null;
            }
        }

        private void WaitForAgent(int timeout)
        {
            // Gives the agent a fixed four seconds to go down before the first probe.
            Thread.Sleep(4000);

            var started = false;
            // The counter starts at 4 and rises by one after each probe that follows a one-second
            // sleep. With timeout 300, that allows at most 296 probes, about 300 seconds of sleep
            // counting the first wait, before TimeoutException.
            var betweenRetryDelayInMilliseconds = 4;

            while (!started)
            {
                if (betweenRetryDelayInMilliseconds >= timeout)
                    throw new TimeoutException();

                Thread.Sleep(1000);

                try
                {
                    // Any failure, including a refused connection while the agent restarts, counts
                    // as not started yet.
                    this.GetClient().ExecuteCommand(new GetHostedAgentInfo());
                    started = true;
                }
                catch
                { 
                    /* swallow until timeout */
                }

                betweenRetryDelayInMilliseconds++;
            }
        }

        Task<object> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException("method");

            // The command runs synchronously on the caller's thread, and its result is wrapped in
            // an already-completed task. A failure is therefore thrown directly rather than
            // returned as a faulted task.
            return Task.FromResult(this.GetClient().ExecuteCommand(
                new InvokeMethod()
                {
                    TargetObject = instance,
                    Method = method,
                    Arguments = parameters
                }
            ));
        }
        Task<object> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            if (job == null)
                throw new ArgumentNullException("job");

            // The id is assigned before the job is sent, so the cancellation callback can name the
            // job on the agent.
            job.JobId = Guid.NewGuid();

            // If the token is already cancelled, StartNew marks the task cancelled without running
            // the job.
            return Task.Factory.StartNew(() =>
            {
                // The registration lasts only while RunJob is executing. Cancelling after the job
                // returns sends no CancelJob request.
                using (cancellationToken.Register(() => this.CancelJob(job.JobId.Value)))
                    return this.GetClient().ExecuteCommand(new RunJob { Job = job });
            }, cancellationToken);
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
        Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Reads the variable on the agent's machine, not locally. A null or empty name throws
            // ArgumentNullException before anything is sent.
            return this.InvokeFuncAsync(Environment.GetEnvironmentVariable, name);
        }
    }
}
