/*
 * Runs a shell command on an SSH agent behind the IRemoteProcess contract. Start launches RunAsync
 * once as a background task; the command's output and error data are raised as events. When the
 * command completes, its exit code is stored and Exited is raised. Terminate, cancellation of
 * either wait method, and Dispose all cancel the same token source that the running command
 * observes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshRemoteProcess : IRemoteProcess, IDisposable
    {
        private readonly SshAgent agent;
        private readonly RemoteProcessStartInfo startInfo;
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private Task task;
        /// <summary>
        /// Stays null until the command finishes; if the command throws, it remains null and Exited
        /// is not raised.
        /// </summary>
        private int? exitCode;
        private bool disposed;

        public SshRemoteProcess(SshAgent agent, RemoteProcessStartInfo startInfo)
        {
            this.agent = agent;
            this.startInfo = startInfo;
        }

        int? IRemoteProcess.ExitCode => this.exitCode;

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;

        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

        public event EventHandler Exited;

        private string Command => "{ cd -- " + SshAgent.EscapeArg(this.startInfo.WorkingDirectory) + " && " + SshAgent.EscapeArg(this.startInfo.FileName) + " " + this.startInfo.Arguments + " " + this.OutputPipe + "; }";

        /// <summary>
        /// Only standard output is redirected; error data still reaches ErrorDataReceived.
        /// </summary>
        private string OutputPipe
        {
            get
            {
                if (!string.IsNullOrEmpty(this.startInfo.OutputFileName))
                    return "> " + SshAgent.EscapeArg(this.startInfo.OutputFileName);

                return "";
            }
        }

        void IRemoteProcess.Start()
        {
            // A process can be started only once; a second call throws.
            if (this.task != null)
                throw new InvalidOperationException("The remote process has already been started.");

            this.task = this.RunAsync();
        }

        private async Task RunAsync()
        {
            int result = await this.agent.RunAsync(session => 
                session.ExecuteCommandAsync(
                    this.Command,
                    new ReadOnlyDictionary<string, string>(this.startInfo.EnvironmentVariables),
                    data => OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(data)),
                    data => ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(data)),
                    this.cancellationSource.Token
                ),
                this.cancellationSource.Token
            ).ConfigureAwait(false);
            this.exitCode = result;

            this.Exited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only requests cancellation; it does not wait for the command to end.
        /// </summary>
        void IRemoteProcess.Terminate()
        {
            if (this.task == null)
                throw new InvalidOperationException("The remote process has not been started.");

            this.cancellationSource.Cancel();
        }

        void IRemoteProcess.Wait(CancellationToken cancellationToken)
        {
            if (this.task == null)
                throw new InvalidOperationException("The remote process has not been started.");

            try
            {
                // Linking the caller's token means cancelling the wait also cancels the remote
                // command.
                using (cancellationToken.Register(() => this.cancellationSource.Cancel()))
                {
                    this.task.Wait(cancellationToken);
                }
            }
            catch (AggregateException ex)
            {
                // Task.Wait wraps failures in AggregateException; rethrowing the inner exception
                // matches what WaitAsync surfaces by awaiting.
                throw ex.InnerException;
            }
        }

        async Task IRemoteProcess.WaitAsync(CancellationToken cancellationToken)
        {
            if (this.task == null)
                throw new InvalidOperationException("The remote process has not been started.");

            using (cancellationToken.Register(() => this.cancellationSource.Cancel()))
            {
                await this.task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each step ignores errors, including Terminate throwing when the process was never
        /// started, so disposal always completes.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (!disposed)
            {
                try { ((IRemoteProcess)this).Terminate(); } catch { }
                try { this.task?.Wait(); } catch { }
                try { this.cancellationSource.Dispose(); } catch { }
                this.disposed = true;
            }
        }
    }
}
