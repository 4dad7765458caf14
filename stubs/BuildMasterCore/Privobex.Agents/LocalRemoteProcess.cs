// Plain stand-in of the host's agent library (Privobex.Agents): processes of this machine in the newer form (Exited is
// raised when the process ends, with all its output handed on), and the blocking calls that older callers make.
using System.IO;

namespace Privobex.Agents
{
    internal sealed class LocalRemoteProcessExecuter : IRemoteProcessExecuter
    {
        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new LocalRemoteProcess(startInfo);
        public Task<string> GetEnvironmentVariableValueAsync(string name) => Task.FromResult(Environment.GetEnvironmentVariable(name));
    }

    internal sealed class LocalRemoteProcess : IRemoteProcess
    {
        private readonly LocalProcess process;
        private Task exit = Task.CompletedTask;

        public LocalRemoteProcess(RemoteProcessStartInfo startInfo) => this.process = new LocalProcess(startInfo);

        public event EventHandler Exited { add => this.process.Exited += value; remove => this.process.Exited -= value; }
        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived { add => this.process.OutputDataReceived += value; remove => this.process.OutputDataReceived -= value; }
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived { add => this.process.ErrorDataReceived += value; remove => this.process.ErrorDataReceived -= value; }

        public int? ExitCode => this.process.ExitCode;

        public void Start()
        {
            this.process.Start();
            this.exit = Task.Run(() => this.process.WaitForExit(-1));
        }

        public void Terminate() => this.process.Kill();
        public Task WaitAsync(CancellationToken cancellationToken) => Task.WhenAny(this.exit, Task.Delay(Timeout.Infinite, cancellationToken)).Unwrap();
        public void Wait(CancellationToken cancellationToken) => this.WaitAsync(cancellationToken).GetAwaiter().GetResult();
        public void Dispose() => this.process.Dispose();
    }

    public static partial class RemoteProcessExtensions
    {
        public static void WaitForExit(this IRemoteProcess process) => process.WaitAsync(CancellationToken.None).GetAwaiter().GetResult();
    }
}
