/*
 * Runs a command line on a remote agent as one blocking SOAP call and exposes the run as a process
 * with events. Start launches a task that sends a TCommand built from the start info and a
 * per-instance id, then waits for the whole run. When the run returns, the task records the exit
 * code, replays the decoded output lines and then the error lines, and finally raises Exited.
 * Terminate sends a kill command that carries the same id, and WaitForExit and WaitAsync both wait
 * on that task. The subclass decides how raw text is split into lines.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Soap.Commands;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    internal abstract class RemoteSoapProcessBase<TCommand> : IRemoteProcess
        where TCommand : ExecuteCommandLineBase, new()
    {
        private bool hasStarted;
        private bool hasExited;
        private int exitCode;
        private RemoteProcessStartInfo startInfo;
        /// <summary>
        /// Sent with both the start command and the kill command, so the agent can match a kill to
        /// this run.
        /// </summary>
        private Guid uniqueId = Guid.NewGuid();
        private object syncLock = new object();
        private Task runProcessTask;
        private SoapAgent soapAgent;

        protected RemoteSoapProcessBase(RemoteProcessStartInfo startInfo, SoapAgent agent)
        {
            this.startInfo = startInfo;
            this.soapAgent = agent;
        }

        int? IRemoteProcess.ExitCode
        {
            // Null until the run task has received the agent's results.
            get { return (this.hasStarted && this.hasExited) ? (int?)this.exitCode : null; }
        }

        public event EventHandler Exited;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;

        public void Start()
        {
            lock (this.syncLock)
            {
                if (this.hasStarted)
                    throw new InvalidOperationException("Process has already been started.");

                // LongRunning because the task blocks on the remote call for the whole run.
                this.runProcessTask = Task.Factory.StartNew(this.RunProcessInternal, TaskCreationOptions.LongRunning);
                this.hasStarted = true;
            }
        }
        public void Terminate()
        {
            lock (this.syncLock)
            {
                if (!this.hasStarted)
                    throw new InvalidOperationException("Process has not been started.");
                if (this.hasExited)
                    throw new InvalidOperationException("Process has already exited.");
            }

            // Sent outside the lock, so the remote call does not hold it.
            this.soapAgent.ExecuteAgentCommand(new KillCommandLine { Id = this.uniqueId });
        }
        public bool WaitForExit(int? milliseconds)
        {
            if (!this.hasStarted)
                throw new InvalidOperationException("Process has not been started.");

            // A null timeout becomes -1, which Task.Wait treats as waiting indefinitely. A faulted
            // run, such as a failed agent call, rethrows the first inner exception.
            bool exited = this.runProcessTask.Wait(milliseconds ?? -1);
            if (exited && this.runProcessTask.IsFaulted)
                throw this.runProcessTask.Exception.InnerException;

            return exited;
        }
        public void Dispose()
        {
        }

        protected virtual void OnExited(EventArgs e)
        {
            this.Exited?.Invoke(this, e);
        }
        protected virtual void OnErrorDataReceived(ProcessDataReceivedEventArgs e)
        {
            this.ErrorDataReceived?.Invoke(this, e);
        }
        protected virtual void OnOutputDataReceived(ProcessDataReceivedEventArgs e)
        {
            this.OutputDataReceived?.Invoke(this, e);
        }
        protected abstract System.Collections.Generic.IEnumerable<string> DecodeData(string data);

        private void RunProcessInternal()
        {
            var agent = this.soapAgent;
            var command = new TCommand();
            command.UniqueId = this.uniqueId;
            command.FileName = this.startInfo.FileName;
            command.WorkingDirectory = this.startInfo.WorkingDirectory;
            command.Arguments = this.startInfo.Arguments;

            // Blocks until the agent returns the finished run. If this throws, the task faults and
            // no events are raised, not even Exited.
            var results = (SoapProcessResults)agent.ExecuteAgentCommand(command);
            // Exit is marked before the output events are raised, so handlers already see
            // ExitCode. The Exited event follows the output.
            this.hasExited = true;
            this.exitCode = results.ExitCode;

            // A handler's exception is swallowed line by line, so one failing handler cannot stop
            // later lines or Exited. All output lines come before any error line, so the two
            // streams are not interleaved in their original order.
            foreach (var line in this.DecodeData(results.StandardOutput))
            {
                try
                {
                    this.OnOutputDataReceived(new ProcessDataReceivedEventArgs(line));
                }
                catch { }
            }
            foreach (var line in this.DecodeData(results.StandardError))
            {
                try
                {
                    this.OnErrorDataReceived(new ProcessDataReceivedEventArgs(line));
                }
                catch { }
            }
            this.OnExited(EventArgs.Empty);
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<object>();
            // Cancelling the token completes tcs, which ends the WhenAny below early.
            cancellationToken.Register(() => tcs.TrySetResult(null));

            // WhenAny does not observe the run task's exception, so a failed run ends this wait
            // without throwing, unlike WaitForExit; only cancellation throws, as
            // OperationCanceledException.
            await Task.WhenAny(this.runProcessTask, tcs.Task).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        public void Wait(CancellationToken cancellationToken)
        {
            this.WaitAsync(cancellationToken).GetAwaiter().GetResult();
        }
    }
}
