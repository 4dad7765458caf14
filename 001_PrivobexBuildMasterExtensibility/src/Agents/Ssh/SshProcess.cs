/*
 * Runs one command through an SSH session and presents it as a remote process with output, error
 * and exit events. Start runs ExecuteProcessInternal on the thread pool. That method builds a
 * shell command from the start info and hands it to the session with callbacks that re-raise each
 * output and error chunk as events. The exit code, or -1 on any exception, is stored before Exited
 * fires. Terminate and Dispose stop the command by cancelling the instance's token source, while
 * Wait and WaitAsync only stop waiting.
 */
using Privobex.Ssh;
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal sealed class SshProcess : IRemoteProcess, IDisposable
    {
        /// <summary>
        /// Owned by this instance, and its token is the one given to the session, so cancelling it
        /// is how Terminate reaches the remote command.
        /// </summary>
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        private SshSession session;
        private string fileName;
        private string arguments;
        private string workingDirectory;
        private bool disposed;

        public SshProcess(RemoteProcessStartInfo startInfo, SshSession session)
        {
            this.session = session;
            this.fileName = startInfo.FileName;
            this.arguments = startInfo.Arguments;
            this.workingDirectory = startInfo.WorkingDirectory;
        }

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        public event EventHandler Exited;

        public int? ExitCode { get; private set; }
        private Task Task { get; set; }

        private bool HasStarted => this.Task != null;
        /// <summary>
        /// False before Start. It turns true only after ExecuteProcessInternal has returned, which
        /// is after the Exited handlers have run.
        /// </summary>
        private bool HasExited => this.Task?.IsCompleted ?? false;

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            if (!this.HasStarted)
                throw new InvalidOperationException("The process has not been started.");

            var tcs = new TaskCompletionSource<object>();

            // Cancelling the caller's token completes tcs, so WhenAny returns early without
            // stopping the command.
            using (cancellationToken.Register(() => tcs.TrySetResult(null)))
            {
                try
                {
                    await Task.WhenAny(tcs.Task, this.Task).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Throws OperationCanceledException whenever the token was cancelled, even if the
            // command had already finished.
            cancellationToken.ThrowIfCancellationRequested();
        }

        public void Wait(CancellationToken cancellationToken)
        {
            if (!this.HasStarted)
                throw new InvalidOperationException("The process has not been started.");

            var tcs = new TaskCompletionSource<object>();

            using (cancellationToken.Register(() => tcs.TrySetResult(null)))
            {
                try
                {
                    // Blocks the calling thread, with the same early-return rule as WaitAsync.
                    Task.WhenAny(tcs.Task, this.Task).Wait();
                }
                catch
                {
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Cancels a command that is still running while its token source is still usable,
                // before disposing that source.
                if (this.HasStarted && !this.HasExited)
                    this.Terminate();

                this.cancelSource.Dispose();

                disposed = true;
            }
        }

        public void Terminate()
        {
            if (this.HasStarted && !this.HasExited)
                this.cancelSource.Cancel();
        }

        public void Start()
        {
            // An instance can be started only once.
            if (this.HasStarted)
                throw new InvalidOperationException();

            this.Task = Task.Run(() => this.ExecuteProcessInternal());
        }

        private async Task ExecuteProcessInternal()
        {
            // The working directory and file name are single-quoted, but the arguments are
            // inserted as given, so the remote shell splits and expands them. A cd failure
            // stops the program from running.
            var command = $"{{ cd {QuoteForShell(this.workingDirectory)} && {QuoteForShell(this.fileName)} {this.arguments}; }}";

            try
            {
                this.ExitCode = await this.session.ExecuteCommandAsync(command, this.ProcessOutput, this.ProcessError, this.cancelSource.Token).ConfigureAwait(false);
            }
            catch
            {
                // Any exception from the session call, whatever its kind, is reported as exit code
                // -1.
                this.ExitCode = -1;
            }

            // Raised on the background task before Task completes, so handlers see ExitCode set
            // while HasExited still reports false.
            this.Exited?.Invoke(this, EventArgs.Empty);
        }

        private static string QuoteForShell(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\''. For
            // example, it's becomes 'it'\''s', and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private void ProcessOutput(string s)
        {
            this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(s));
        }

        private void ProcessError(string s)
        {
            this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(s));
        }
    }
}
