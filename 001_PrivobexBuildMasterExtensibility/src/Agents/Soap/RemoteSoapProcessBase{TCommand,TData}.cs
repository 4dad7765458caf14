/*
 * Runs a command line on a remote agent as one blocking SOAP call on a background task and exposes
 * the outcome through a process-like interface. Start launches RunProcessInternal, which sends a
 * TCommand built from the start info, waits for the agent's results, records exit code and times,
 * and then raises output and error events for each piece the subclass's DecodeData yields,
 * followed by Exited. Kill sends a separate kill command that carries the same unique id. Output
 * events are raised only after the remote call returns, never while the process is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents.Soap.Commands;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    /// <summary>
    /// Provides a wrapper around a process to perform an operation, and allows you to detect when the process has completed 
    /// Used on server to track remote process on an agent via SOAP.
    /// </summary>
    internal abstract class RemoteSoapProcessBase<TCommand, TData> : IProcess
        where TCommand : ExecuteCommandLineBase, new()
        where TData : class
    {
        private bool hasStarted;
        private bool hasExited;
        private int exitCode;
        private AgentProcessStartInfo startInfo;
        private Task runProcessTask;
        /// <summary>
        /// Generated per instance and sent with both the execute command and any kill command, so
        /// the agent can match a kill to this run.
        /// </summary>
        private Guid uniqueId = Guid.NewGuid();
        /// <summary>
        /// Guards the started and exited checks so that Start, Kill, ExitCode and HasExited see a
        /// consistent state.
        /// </summary>
        private object syncLock = new object();
        private SoapAgent soapAgent;

        protected RemoteSoapProcessBase(AgentProcessStartInfo startInfo, SoapAgent agent)
        {
            this.startInfo = startInfo;
            this.soapAgent = agent;
        }

        public event EventHandler Exited;
        public event EventHandler<ProcessDataReceivedEventArgs<TData>> ErrorDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs<TData>> OutputDataReceived;

        public int ExitCode
        {
            get
            {
                lock (this.syncLock)
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("Process has not been started.");
                    if (!this.hasExited)
                        throw new InvalidOperationException("Process has not exited.");

                    return this.exitCode;
                }
            }
        }

        public bool HasExited
        {
            get
            {
                lock (this.syncLock)
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("Process has not been started.");

                    return this.hasExited;
                }
            }
        }

        public DateTime? StartTime { get; private set; }
        public DateTime? ExitTime { get; private set; }

        /// <summary>
        /// Splits a raw result into the pieces raised as events; the binary subclass yields nothing
        /// for null or empty data and one chunk otherwise.
        /// </summary>
        protected abstract IEnumerable<TData> DecodeData(TData data);

        
        public void Start()
        {
            lock (this.syncLock)
            {
                if (this.hasStarted)
                    throw new InvalidOperationException("Process has already been started.");

                // Done under the lock, so a second concurrent Start sees hasStarted and throws
                // instead of launching another task.
                this.runProcessTask = Task.Factory.StartNew(RunProcessInternal, TaskCreationOptions.LongRunning);
                this.hasStarted = true;
                // Local server time for now; RunProcessInternal replaces it with the
                // agent-reported start time.
                this.StartTime = DateTime.UtcNow;
            }
        }
        public void Kill()
        {
            lock (this.syncLock)
            {
                if (!this.hasStarted)
                    throw new InvalidOperationException("Process has not been started.");
                if (this.hasExited)
                    throw new InvalidOperationException("Process has already exited.");
            }

            // Sent outside the lock, so callers of ExitCode or HasExited are not held up by the
            // SOAP round trip.
            this.soapAgent.ExecuteAgentCommand(new KillCommandLine { Id = this.uniqueId });
        }
        public bool WaitForExit(int? milliseconds)
        {
            if (!this.hasStarted)
                throw new InvalidOperationException("Process has not been started.");

            // A null timeout becomes -1, which waits indefinitely; false means the timeout
            // elapsed.
            bool result = this.runProcessTask.Wait(milliseconds ?? -1);
            // Rethrows the first inner exception, so a failed SOAP call reaches the waiter
            // directly instead of wrapped in an AggregateException.
            if (result && this.runProcessTask.IsFaulted)
                throw this.runProcessTask.Exception.InnerException;

            return result;
        }
        public void Dispose()
        {
        }

        protected virtual void OnExited(EventArgs e)
        {
            // Copying to a local keeps the null check and the invoke on the same delegate, even if
            // a handler is removed in between.
            var exited = this.Exited;
            if (exited != null)
                exited(this, e);
        }
        protected virtual void OnErrorDataReceived(ProcessDataReceivedEventArgs<TData> e)
        {
            var errorDataReceived = this.ErrorDataReceived;
            if (errorDataReceived != null)
                errorDataReceived(this, e);
        }
        protected virtual void OnOutputDataReceived(ProcessDataReceivedEventArgs<TData> e)
        {
            var outputDataReceived = this.OutputDataReceived;
            if (outputDataReceived != null)
                outputDataReceived(this, e);
        }

        private void RunProcessInternal()
        {
            SoapAgent agent = this.soapAgent;
            var command = new TCommand() 
            { 
                UniqueId = this.uniqueId, 
                FileName = this.startInfo.FileName, 
                WorkingDirectory = this.startInfo.WorkingDirectory, 
                Arguments = this.startInfo.Arguments 
            };
            // Blocks for the entire remote run; the cast expects the agent to return results typed
            // for TData.
            var results = (SoapProcessResults<TData>)agent.ExecuteAgentCommand(command);

            this.hasExited = true;
            // Agent-reported tick values are read as UTC and overwrite the local StartTime set by
            // Start.
            this.StartTime = new DateTime(results.StartTimeTicks, DateTimeKind.Utc);
            this.ExitTime = new DateTime(results.ExitTimeTicks, DateTimeKind.Utc);
            this.exitCode = results.ExitCode;

            // Handler exceptions are swallowed so one failing subscriber cannot stop later chunks,
            // the error stream, or the Exited event; standard output is raised before standard
            // error.
            foreach (var data in this.DecodeData(results.StandardOutput))
            {
                try
                {
                    this.OnOutputDataReceived(new ProcessDataReceivedEventArgs<TData>(data));
                }
                catch
                {
                }
            }
            foreach (var data in this.DecodeData(results.StandardError))
            {
                try
                {
                    this.OnErrorDataReceived(new ProcessDataReceivedEventArgs<TData>(data));
                }
                catch
                {
                }
            }
            // Raised last, so subscribers have received every data event before Exited fires.
            this.OnExited(EventArgs.Empty);
        }
    }
}
