// Plain stand-in of the host's PowerShell agent client (Privobex.Agents.PowerShell): not the real one. PowerShell
// remoting (WinRM) does not run under Mono, and a remote-management server is not rebuilt: the client accepts only an
// endpoint on this machine and serves its calls here (files, processes, methods and jobs in this process). Credentials
// are not checked.
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Extensibility.Agents;

namespace Privobex.Agents.PowerShell
{
    public sealed partial class PowerShellConnectionInfo
    {
        private PowerShellConnectionInfo(string endpointUrl, string userName, SecureString password, string tempPath)
        {
            this.EndpointUrl = endpointUrl;
            this.UserName = userName;
            this.Password = password;
            this.TempPath = tempPath;
        }

        public string EndpointUrl { get; }
        public string UserName { get; }
        public SecureString Password { get; }
        public string TempPath { get; }

        public static PowerShellConnectionInfo Create(Uri endpoint, string userName, SecureString password, string tempPath) => new(endpoint.ToString(), userName, password, tempPath);
        /// <summary>The WinRM HTTP listener of the server.</summary>
        public static PowerShellConnectionInfo Create(string serverName, string userName, SecureString password, string tempPath) => new($"http://{serverName}:5985/wsman", userName, password, tempPath);
    }

    public sealed partial class PowerShellAgentClient : IRemoteProcessExecuter, IDisposable
    {
        private readonly PowerShellRemoteService remoteService = new();

        private PowerShellAgentClient()
        {
        }

        /// <summary>Refuses an endpoint that is not this machine.</summary>
        public static PowerShellAgentClient Connect(PowerShellConnectionInfo info)
        {
            var host = new Uri(info.EndpointUrl).Host.Trim('[', ']');
            bool local = IPAddress.TryParse(host, out var address) ? IPAddress.IsLoopback(address)
                : string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (!local)
                throw new AgentConnectionException(AgentConnectionError.Refused, $"PowerShell remoting to {host} is not available: this stand-in serves only this machine.");
            return new PowerShellAgentClient();
        }
        public static Task<PowerShellAgentClient> ConnectAsync(PowerShellConnectionInfo info) => Task.Run(() => Connect(info));

        public IFileOperationsExecuter GetFileOps() => BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();
        public PowerShellRemoteService GetRemoteService() => this.remoteService;

        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new LocalRemoteProcess(startInfo);
        public Task<string> GetEnvironmentVariableValueAsync(string name) => Task.FromResult(Environment.GetEnvironmentVariable(name));

        public void Dispose()
        {
        }
    }

    /// <summary>Methods and jobs, run in this process.</summary>
    public sealed partial class PowerShellRemoteService : IRemoteMethodExecuter, IRemoteJobExecuter
    {
        public Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            try
            {
                return Task.FromResult(method.Invoke(instance, parameters));
            }
            catch (TargetInvocationException ex)
            {
                return Task.FromException<object>(ex.InnerException);
            }
        }

        public Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            job.PostData = data => job.NotifyDataReceived(new MemoryStream(data, false));
            return job.ExecuteAsync(cancellationToken);
        }
    }

    /// <summary>A process of this machine, its output as lines of text.</summary>
    internal sealed class LocalRemoteProcess : IRemoteProcess
    {
        private readonly LocalTextDataProcess process;

        public LocalRemoteProcess(RemoteProcessStartInfo startInfo)
        {
            var info = new AgentProcessStartInfo { FileName = startInfo.FileName, Arguments = startInfo.Arguments, WorkingDirectory = startInfo.WorkingDirectory };
            foreach (var v in startInfo.EnvironmentVariables)
                info.EnvironmentVariables[v.Key] = v.Value;
            this.process = new LocalTextDataProcess(info);
            this.process.OutputDataReceived += (s, e) => this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data));
            this.process.ErrorDataReceived += (s, e) => this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data));
            this.process.Exited += (s, e) => this.Exited?.Invoke(this, e);
        }

        public event EventHandler Exited;
        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

        public int? ExitCode => this.process.HasExited ? this.process.ExitCode : null;
        public void Start() => this.process.Start();
        public void Terminate() => this.process.Kill();
        public Task WaitAsync(CancellationToken cancellationToken) => Task.Run(() => this.process.WaitForExit(null), cancellationToken);
        public void Wait(CancellationToken cancellationToken) => this.WaitAsync(cancellationToken).GetAwaiter().GetResult();
        public void Dispose() => this.process.Dispose();
    }
}
