/*
 * Represents an IIS-hosted agent reached over SOAP. Each operation is wrapped in a command object,
 * serialized to XML and sent to agent.asmx through a fresh web-service client, and the
 * base64-persisted result is deserialized back. File operations go through a separate executer
 * that reads the agent's base working directory lazily. The update path locks the agent, pushes
 * extensions and a new core, waits until the agent answers again, then unlocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Soap.Commands;
using Privobex.BuildMaster.Files;
using HostedAgentInfo = Privobex.BuildMaster.Extensibility.Agents.Tcp.FullHostedAgentInfo;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [DisplayName("Legacy (IIS-hosted) Agent")]
    [Description("An agent hosted on a remote server's IIS that BuildMaster communicates with using SOAP.")]
    [CustomEditor(typeof(SoapAgentEditor))]
    public sealed class SoapAgent : BuildMasterAgent, IHostedLegacyAgent, IRemoteMethodExecuter, IRemoteProcessExecuter, IRemoteJobExecuter
    {
        public static readonly int DefaultPortNumber = 6846;
        private LegacyRemoteFileOperationsExecuter fileOps;
        private Lazy<string> baseWorkingDirectory;

        public SoapAgent()
          : base()
        {
            this.PortNumber = DefaultPortNumber;
            this.AgentPollRate = 1;
            // The Lazy fetches the directory with one GetBaseWorkingDirectory round trip the first
            // time it is needed and reuses it afterwards. Passing a delegate to the file executer
            // defers that call until a file operation actually runs.
            this.baseWorkingDirectory = new Lazy<string>(() => (string)this.ExecuteAgentCommand(new GetBaseWorkingDirectory()));
            this.fileOps = new LegacyRemoteFileOperationsExecuter(this, () => this.baseWorkingDirectory.Value);
        }

        public string AgentUrl
        {
            get => "http" + (this.UseHttps ? "s" : "") + "://" + this.HostName + ((!this.UseHttps && this.PortNumber != 80) || (this.UseHttps && this.PortNumber != 443) ? ":" + this.PortNumber : null) + "/agent.asmx";
            set
            {
                // Only the scheme, host and port are kept and the path is ignored; a URL without
                // an explicit port gets the scheme's default, such as 443 for https.
                var uri = new Uri(value);
                this.PortNumber = uri.Port;
                this.HostName = uri.Host;
                if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                    this.UseHttps = true;
                else if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
                    this.UseHttps = false;
                else
                    throw new ArgumentException(value + " has an invalid scheme; expected http or https");
            }
        }
        [Persistent]
        public int PortNumber { get; set; }
        [Persistent]
        public string HostName { get; set; }
        [Persistent]
        public bool UseHttps { get; set; }
        [Persistent]
        public string AgentSecurityToken { get; set; }
        
        public int AgentPollRate { get; set; }

        /// <summary>
        /// Unlike AgentUrl, the description always shows the port, even 80 or 443.
        /// </summary>
        public override RichDescription GetDescription() => new RichDescription("http" + (this.UseHttps ? "s" : "") + "://" + this.HostName + ":" + this.PortNumber + "/agent.asmx");

        internal void Lock() => this.ExecuteAgentCommand(new LockForUpdate());

        internal void Unlock() => this.ExecuteAgentCommand(new Unlock());

        internal bool IsLocked() => (bool)this.ExecuteAgentCommand(new IsLocked());

        internal object ExecuteAgentCommand(SoapAgentCommand command)
        {
            // A new client is built for each call with the current URL and token, so changes to
            // those properties take effect on the next command.
            var client = new SoapAgentWebServiceClient(this.AgentUrl, this.AgentSecurityToken);
            var result = client.ExecuteAgentCommand(command.ToPersistedXml());
            // A non-empty ExceptionType means the agent-side command failed, and it is raised
            // locally as SoapAgentException; an empty Result comes back as null.
            if (!string.IsNullOrEmpty(result.ExceptionType))
                throw new SoapAgentException(result);
            else
                return string.IsNullOrEmpty(result.Result) ? null : Persistence.DeserializeFromBase64String(result.Result);
        }

        protected override object GetAgentServiceInternal(Type service)
        {
            // The file executer is checked first. Otherwise, any type that SoapAgent can be
            // assigned to, such as one of its interfaces or base classes, gets this agent.
            if (service == typeof(Privobex.Agents.IFileOperationsExecuter))
                return this.fileOps;
            else if (service.IsAssignableFrom(typeof(SoapAgent)))
                return this;
            return null;
        }

        void IHostedLegacyAgent.Update(IHostedAgentContext context, byte[] coreAssemblyZip, IEnumerable<ExtendedFileEntryInfo> toUpdate, IEnumerable<ExtendedFileEntryInfo> toDelete)
        {
            // First throws when no core assembly with that name is reported, and a core older than
            // 4.0 stops the update before anything is locked.
            var coreAssemblyName = ((IHostedLegacyAgent)this).GetHostedAgentInfo(context).CoreAssemblies.First(n => n.Name == "BuildMasterCore");
            if (coreAssemblyName.Version < new Version(4, 0))
                throw new InvalidOperationException("A pre-BuildMaster 4.0 agent cannot be automatically updated.");

            Logger.Debug("Locking for update...");
            this.ExecuteAgentCommand(new LockForUpdate());

            // Extensions
            if (toUpdate.Any() || toDelete.Any())
            {
                Logger.Debug("Updating extensions...");
                // Updated and deleted entries are concatenated in the same order in all three
                // arrays, so index i always refers to one file; deletions send empty bytes and 0
                // ticks, which UpdateExtensions treats as a delete.
                this.ExecuteAgentCommand(new UpdateExtensions()
                {
                    ExtensionNames = toUpdate.Concat(toDelete).Select(e => e.Name).ToArray(),
                    ExtensionBytes = toUpdate.Select(e => File.ReadAllBytes(e.Path)).Concat(toDelete.Select(e => new byte[0])).ToArray(),
                    ExtensionDateTicks = toUpdate.Select(e => e.LastModifiedDate.Ticks).Concat(toDelete.Select(e => 0L)).ToArray()
                });
            }

            // Core
            Logger.Debug("Updating core...");
            // Any exception from the core update is swallowed, so the sequence always goes on to
            // wait for the agent.
            try
            {
                this.ExecuteAgentCommand(new UpdateCore
                {
                    ZippedCore = coreAssemblyZip
                });
            }
            catch
            {
            }

            Logger.Debug("Restarting agent...");
            try
            {
                // On timeout the method logs and returns without sending Unlock.
                this.WaitForAgent(300);
            }
            catch (TimeoutException)
            {
                Logger.Error("Error: Agent did not restart after 5 minutes - it may need to be manually updated or restarted.");
                return;
            }

            Logger.Debug("Unlocking...");
            this.ExecuteAgentCommand(new Unlock());
        }

        private void WaitForAgent(int timeout)
        {
            System.Threading.Thread.Sleep(4000); // wait a little bit for it to actually reboot

            // If the agent doesn't respond within the timeout, throw an exception.
            bool success = false;
            // The 4-second sleep is counted in the starting value, so a timeout of 300 allows at
            // most 296 one-second attempts, from count 4 to 299. The real wait also grows by the
            // time each failed call takes.
            int count = 4;
            while (!success)
            {
                if (count >= timeout) throw new TimeoutException();
                System.Threading.Thread.Sleep(1000);
                try
                {
                    // Any successful GetHostedAgentInfo round trip counts as the agent being back;
                    // every failure is ignored and retried.
                    this.ExecuteAgentCommand(new GetHostedAgentInfo());
                    success = true;
                }
                catch
                {
                }
                count++;
            }
        }

        /// <summary>
        /// The persisted result is cast to the full hosted-agent info type that GetHostedAgentInfo
        /// builds on the agent.
        /// </summary>
        IHostedAgentInfo IHostedLegacyAgent.GetHostedAgentInfo(IHostedAgentContext context) => (HostedAgentInfo)this.ExecuteAgentCommand(new GetHostedAgentInfo());

        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));
            return new RemoteSoapTextProcess(startInfo, this);
        }

#pragma warning disable 1998
        Task<object> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            // The call runs synchronously and is wrapped in an already completed task. Types are
            // sent as FullName,AssemblyName strings so ExecuteMethod can resolve them with
            // Type.GetType and pick the same overload from the parameter types.
            return Task.FromResult(ExecuteAgentCommand(new ExecuteMethod
            {
                DeclaringType = method.DeclaringType.FullName + "," + method.DeclaringType.Assembly.GetName().Name,
                MethodName = method.Name,
                MethodParameterTypes = method.GetParameters().Select(p => p.ParameterType.FullName + "," + p.ParameterType.Assembly.GetName().Name).ToArray(),
                MethodArguments = parameters,
                MethodTargetEx = instance?.GetType().GetCustomAttribute<SlimSerializableAttribute>() != null ? instance : null,
                MethodTarget = instance?.GetType().GetCustomAttribute<SlimSerializableAttribute>() == null ? instance : null
            }));
        }
        Task<object> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, System.Threading.CancellationToken cancellationToken)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            return Task.Factory.StartNew(() =>
            {
                var t = job.GetType();
                var ms = new MemoryStream();
                job.Serialize(ms);
                var result = (SoapJobCompletionData)this.ExecuteAgentCommand(
                    new RunJob
                    {
                        JobTypeName = t.FullName + "," + t.Assembly.GetName().Name,
                        JobData = ms.ToArray()
                    }
                );
                // Posted messages are replayed in order before the exception check, so data
                // listeners see progress even from a failed job; a null message list is treated as
                // empty.
                foreach (var message in result.Messages ?? new byte[0][])
                    job.NotifyDataReceived(new MemoryStream(message, false));
                if (result.Exception != null)
                    throw result.Exception;
                ms = new MemoryStream(result.Response, false);
                return job.DeserializeResponse(ms);
            });
        }
#pragma warning restore 1998

        Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            // An empty name is also rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            return this.InvokeFuncAsync(Environment.GetEnvironmentVariable, name);
        }
    }
}
