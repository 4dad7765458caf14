/*
 * Runs commands on a remote agent over one multiplexed TCP stream and waits for each reply.
 * StartJob serializes a command, sends it as a chunk and registers a Job under the chunk id.
 * ProcessChunk runs for each incoming chunk and routes it to the matching Job. It passes log lines
 * to the job's callback and process output to its process object, and signals the job's wait
 * handle when a final success or failure arrives. A handshake must finish before any other reply
 * is accepted. The activeJobs lock keeps sending, registering and dispatching consistent across
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// Client that issues agent commands and processes their reply chunks; it is not usable until
    /// the constructor's handshake has succeeded.
    /// </summary>
    internal sealed class TcpAgentClient : TcpAgentClientBase
    {
        /// <summary>
        /// Set once the handshake reply has been checked; until then ProcessChunk accepts only the
        /// handshake job's reply.
        /// </summary>
        private bool handshakeReceived;
        /// <summary>
        /// In-flight jobs keyed by chunk id; also used as the lock shared by sending, dispatching
        /// and teardown.
        /// </summary>
        private SortedList<int, Job> activeJobs = new SortedList<int, Job>();

        public TcpAgentClient(TcpClient client, Stream stream, string securityToken, string endpointName)
            : base(client, stream, endpointName)
        {
            // Receiving starts first so the handshake reply can be dispatched to ProcessChunk
            // while SendHandshake blocks waiting for it.
            this.StartReceiving();
            // Blocks up to 5 seconds and throws if the agent does not answer with a valid
            // handshake, so a constructed client has always completed it.
            this.SendHandshake(securityToken);
        }

        public object ExecuteCommand(ITcpAgentCommand command)
        {
            return this.RunJob(command, null);
        }
        /// <summary>
        /// Same as the other overload, but LogMessage chunks for this job are forwarded to the log
        /// callback.
        /// </summary>
        public object ExecuteCommand(ILoggedTcpAgentCommand command, Action<MessageLevel, string> log)
        {
            return this.RunJob(command, log);
        }

        public IRemoteProcess GetProcess(RemoteProcessStartInfo startInfo)
        {
            // Only builds the process object; nothing is sent until Start is called on it.
            return new TextTcpAgentProcess(this, startInfo);
        }

        protected override void ProcessChunk(Chunk chunk)
        {
            // Holding the same lock as StartJob means a reply cannot be handled before its job has
            // been added.
            lock (this.activeJobs)
            {
                Job job;
                if (!this.activeJobs.TryGetValue(chunk.Id, out job))
                {
                    Logger.Warning(string.Format("Chunk (id={0}, code={1}) did not have a matching job", chunk.Id, (TcpResponseCode)chunk.Code));
                    return;
                }
                var code = (TcpResponseCode)chunk.Code;

                job.ResponseCode = code;

                try
                {
                    if (!this.handshakeReceived)
                    {
                        // Before the handshake completes, a reply to any other job means the
                        // stream is out of step, so it is raised as a protocol error.
                        if (job.RequestCode != TcpAgentCommandCode.Handshake)
                        {
                            // something off happened, so we shouldn't expect any additional protocol messages
                            throw new InvalidDataException("Server did not respond to handshake.");
                        }
                        else
                        {
                            // The reply must be at least 20 bytes; only the first 16 are read
                            // here, as a Guid that must equal ServerSignature.
                            if (chunk.Data.Length < 20)
                            {
                                // something off happened, so we shouldn't expect any additional protocol messages
                                throw new InvalidDataException("Unexpected response from server.");
                            }

                            var reader = new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8);
                            bool valid = new Guid(reader.ReadBytes(16)) == ServerSignature;

                            if (!valid)
                            {
                                // something off happened, so we shouldn't expect any additional protocol messages
                                throw new InvalidDataException("Unexpected response from server.");
                            }

                            this.handshakeReceived = true;
                            // The response size limit is raised only after the server has been
                            // verified.
                            this.MaximumResponseSize = 536870911;

                            // The handshake job is signalled and removed, which ends
                            // SendHandshake's wait.
                            job.WaitHandle.Set();
                            this.activeJobs.Remove(job.Id);
                        }
                    }
                    else
                    {
                        if (code == TcpResponseCode.LogMessage)
                        {
                            // Payload layout is one level byte followed by UTF-8 text; for
                            // example, bytes [2,'h','i'] give level 2 and message "hi". An empty
                            // payload throws and becomes this job's protocol error.
                            var level = (MessageLevel)chunk.Data[0];
                            string message = Encoding.UTF8.GetString(chunk.Data, 1, chunk.Data.Length - 1);

                            LogDebug("LogMessage (id={0}, level={1}): {2}", job.Id, level, message);

                            if (job.Log != null)
                            {
                                job.Log(level, message);
                            }
                        }
                        else if (code == TcpResponseCode.ActionSucceeded)
                        {
                            // The command itself decodes its success payload, so each command type
                            // defines its own response format.
                            job.CommandResponse = job.Command.DeserializeResponse(new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8));

                            LogDebug("ActionSucceeded (id={0}): {1}", job.Id, job.CommandResponse ?? "null");

                            if (job.Process != null)
                            {
                                // For a process job the decoded response is treated as the exit
                                // code. Exited is raised before the wait handle is set, so
                                // WaitForExit returns only after the handlers have run.
                                job.Process.HandleProcessExited((int)job.CommandResponse);
                            }

                            job.WaitHandle.Set();
                            this.activeJobs.Remove(job.Id);
                        }
                        else if (code == TcpResponseCode.ActionFailed)
                        {
                            // Failure payloads are decoded generically rather than by the command;
                            // RunJob and WaitForExit look for a TcpAgentExceptionEnvelope in the
                            // result.
                            job.CommandResponse = SlimBinaryFormatter.DeserializeFromByteArray(chunk.Data);

                            LogDebug("ActionFailed (id={0}): {1}", job.Id, job.CommandResponse ?? "null");

                            job.WaitHandle.Set();
                            this.activeJobs.Remove(job.Id);
                        }
                        else if (code == TcpResponseCode.ProcessOutput)
                        {
                            LogDebug("ProcessOutput (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                            // Output chunks leave the job registered; only a final success or
                            // failure removes it.
                            job.Process.HandleOutputDataReceived(chunk.Data);
                        }
                        else if (code == TcpResponseCode.ProcessError)
                        {
                            LogDebug("ProcessError (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                            job.Process.HandleErrorDataReceived(chunk.Data);
                        }
                        else if (code == TcpResponseCode.JobOutput)
                        {
                            LogDebug("JobOutput (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                            var command = (RunJob)job.Command;

                            // JobOutput is only valid for RunJob commands; any other command type
                            // fails the cast and becomes a protocol error for this job.
                            command.Job.NotifyDataReceived(new MemoryStream(chunk.Data, false));
                        }
                    }
                }
                catch (KeyNotFoundException)
                {
                    // A KeyNotFoundException raised while handling a chunk is only logged, and the
                    // job stays registered and unsignalled.
                    Logger.Warning(string.Format("Chunk (id={0}, code={1}) did not have a matching job", chunk.Id, (TcpResponseCode)chunk.Code));
                }
                catch (Exception ex)
                {
                    // Any other failure is stored on the job and its waiter is released, so the
                    // caller gets the exception; it is then rethrown to the receiver.
                    job.ProtocolError = ex;
                    job.WaitHandle.Set();
                    this.activeJobs.Remove(job.Id);

                    throw;
                }
            }
        }

        protected override void OnConnectionClosed(EventArgs e)
        {
            // Pending jobs are failed on a pool thread, so this call does not wait for the
            // activeJobs lock before the base handler runs.
            ThreadPool.QueueUserWorkItem(o =>
                {
                    this.TerminateActiveJobs(new InvalidOperationException("The connection was closed unexpectedly."));
                });

            base.OnConnectionClosed(e);
        }

        /// <summary>
        /// Sends the command and blocks without a timeout until ProcessChunk or TerminateActiveJobs
        /// signals the job.
        /// </summary>
        private object RunJob(ITcpAgentCommand command, Action<MessageLevel, string> log)
        {
            using (var job = this.StartJob(command, log, null))
            {
                this.LogDebug("Waiting on job (id={0})...", job.Id);
                job.WaitHandle.WaitOne();
                this.LogDebug("Job (id={0}) completed: {1}", job.Id, job.ResponseCode);

                // A transport or protocol error takes priority over the reply code.
                if (job.ProtocolError != null)
                    throw job.ProtocolError;

                if (job.ResponseCode == TcpResponseCode.ActionFailed)
                {
                    // An agent-side failure is rethrown as the wrapped exception when one was
                    // sent; otherwise a generic error is thrown.
                    var exceptionObject = job.CommandResponse as TcpAgentExceptionEnvelope;
                    if (exceptionObject != null)
                    {
                        throw exceptionObject.Exception;
                    }
                    else
                    {
                        throw new InvalidOperationException("Action failed.");
                    }
                }

                // The job is disposed on return, which closes its wait handle.
                return job.CommandResponse;
            }
        }
        /// <summary>
        /// Sending and adding the job share one lock, so a fast reply waits in ProcessChunk until
        /// the job is registered under the id SendChunk returned.
        /// </summary>
        private Job StartJob(ITcpAgentCommand command, Action<MessageLevel, string> log, ITcpAgentProcess process)
        {
            lock (this.activeJobs)
            {
                // The wire code comes from the TcpAgentCommandAttribute on the command's concrete
                // type.
                var code = AhReflection.GetCustomAttribute<TcpAgentCommandAttribute>(command.GetType()).Code;

                var buffer = new MemoryStream();
                var writer = new BinaryWriter(buffer, Encoding.UTF8);
                command.Serialize(writer);

                int id = this.SendChunk((byte)code, buffer.ToArray());
                this.LogDebug("StartJob {0} (id={1})", code, id);

                var job = new Job
                {
                    Id = id,
                    RequestCode = code,
                    Command = command,
                    WaitHandle = new ManualResetEvent(false),
                    Log = log,
                    Process = process
                };

                this.activeJobs.Add(id, job);
                return job;
            }
        }
        /// <summary>
        /// Sends the client signature, protocol version and security token, then waits up to 5000
        /// ms for ProcessChunk to accept the reply.
        /// </summary>
        private void SendHandshake(string securityToken)
        {
            this.LogDebug("Sending handshake...");

            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer, Encoding.UTF8);
            writer.Write(ClientSignature.ToByteArray());
            writer.Write(ProtocolVersion);
            // BinaryWriter writes the token with a length prefix; a null token is sent as an empty
            // string.
            writer.Write(securityToken ?? string.Empty);

            Job job;
            lock (this.activeJobs)
            {
                int id = this.SendChunk((byte)TcpAgentCommandCode.Handshake, buffer.ToArray());
                job = new Job
                {
                    Id = id,
                    RequestCode = TcpAgentCommandCode.Handshake,
                    WaitHandle = new ManualResetEvent(false)
                };

                this.activeJobs.Add(id, job);
            }

            try
            {
                this.LogDebug("Waiting for handshake response...");

                // On timeout a TimeoutException is stored and thrown below, like any protocol
                // error.
                if (!job.WaitHandle.WaitOne(5000))
                    job.ProtocolError = new TimeoutException("Timeout waiting for handshake response.");

                if (job.ProtocolError != null)
                    throw job.ProtocolError;

                this.LogDebug("Handshake response received.");
            }
            finally
            {
                // Runs on success and failure, closing the wait handle.
                job.Dispose();
            }
        }
        /// <summary>
        /// Fails every pending job with the given reason and wakes its waiter; jobs are not removed
        /// from the list here.
        /// </summary>
        private void TerminateActiveJobs(Exception reason)
        {
            lock (this.activeJobs)
            {
                foreach (var job in this.activeJobs.Values)
                {
                    job.ProtocolError = reason;

                    try
                    {
                        // Errors from Set are swallowed, so one failed signal does not stop the
                        // remaining jobs from being woken.
                        job.WaitHandle.Set();
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Per-request state shared between the thread that waits on WaitHandle and the receive
        /// path that fills in the response fields before signalling.
        /// </summary>
        private sealed class Job : IDisposable
        {
            public int Id { get; set; }                        
            public TcpAgentCommandCode RequestCode { get; set; }
            public ITcpAgentCommand Command { get; set; }
            /// <summary>
            /// Holds the decoded success value, or the decoded failure object when ResponseCode is
            /// ActionFailed.
            /// </summary>
            public object CommandResponse { get; set; }
            public ManualResetEvent WaitHandle { get; set; }
            public TcpResponseCode ResponseCode { get; set; }
            public Action<MessageLevel, string> Log { get; set; }
            /// <summary>
            /// Set only for launched processes; output, error and exit chunks are routed to it.
            /// </summary>
            public ITcpAgentProcess Process { get; set; }
            /// <summary>
            /// When set, waiters throw it instead of reading the response.
            /// </summary>
            public Exception ProtocolError { get; set; }

            public void Dispose()
            {
                this.WaitHandle.Close();
            }
        }
        /// <summary>
        /// Callbacks that ProcessChunk invokes, under the activeJobs lock, to feed a running remote
        /// process.
        /// </summary>
        private interface ITcpAgentProcess
        {
            void HandleOutputDataReceived(byte[] data);
            void HandleErrorDataReceived(byte[] data);
            void HandleProcessExited(int exitCode);
        }
        /// <summary>
        /// Process whose output and error streams are decoded as UTF-8 text.
        /// </summary>
        private sealed class TextTcpAgentProcess : TcpAgentProcessBase<LaunchTextDataProcess>
        {
            public TextTcpAgentProcess(TcpAgentClient client, RemoteProcessStartInfo startInfo)
                : base(client, startInfo)
            {
            }

            protected override string DecodeData(byte[] data)
            {
                // An empty or missing chunk becomes an empty string rather than an error.
                if (data == null || data.Length == 0)
                    return string.Empty;

                return Encoding.UTF8.GetString(data);
            }
        }
        /// <summary>
        /// Remote process whose lifetime is one job: Start sends a TLaunchCommand, output chunks
        /// raise events, and the final reply records the exit code and releases waiters.
        /// </summary>
        private abstract class TcpAgentProcessBase<TLaunchCommand> : IRemoteProcess, ITcpAgentProcess
            where TLaunchCommand: LaunchProcessBase, new()
        {
            /// <summary>
            /// Guards the start and exit flags and serializes event delivery.
            /// </summary>
            private object syncLock = new object();
            private TcpAgentClient client;
            private RemoteProcessStartInfo startInfo;
            /// <summary>
            /// Null until Start; WaitForExit and Terminate rely on it.
            /// </summary>
            private Job processJob;
            private int exitCode;
            private bool hasExited;
            private bool hasStarted;

            protected TcpAgentProcessBase(TcpAgentClient client, RemoteProcessStartInfo startInfo)
            {
                this.client = client;
                this.startInfo = startInfo;
            }

            protected abstract string DecodeData(byte[] data);

            public event EventHandler Exited;
            public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
            public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;

            int? IRemoteProcess.ExitCode
            {
                get
                {
                    // Stays null until started and an exit reply has arrived.
                    if (this.hasStarted && this.hasExited)
                        return this.exitCode;
                    return null;
                }
            }

            public void Start()
            {
                lock (this.syncLock)
                {
                    if (this.hasStarted)
                        throw new InvalidOperationException("The process has already been started.");

                    // The launch command is built from startInfo, with every environment variable
                    // copied into it.
                    var command = new TLaunchCommand
                    {
                        FileName = this.startInfo.FileName,
                        Arguments = this.startInfo.Arguments,
                        WorkingDirectory = this.startInfo.WorkingDirectory
                    };

                    foreach (var e in this.startInfo.EnvironmentVariables)
                    {
                        command.EnvironmentVariables.Add(e.Key, e.Value);
                    }

                    // The flag is set before the command is sent, so a second Start throws even
                    // while the first is still sending.
                    this.hasStarted = true;
                    // Passing this object as the job's process routes its output, error and exit
                    // chunks back to the handlers below.
                    this.processJob = this.client.StartJob(command, null, this);
                }
            }
            public void Terminate()
            {
                lock (this.syncLock)
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("The process has not been started.");
                    if (this.hasExited)
                        throw new InvalidOperationException("The process has already exited.");
                }

                // The kill request is sent under the process job's id. The checks above are made
                // under the lock, but the send is not, so the process can still exit between the
                // check and the send.
                this.client.SendResponse(this.processJob.Id, (byte)TcpAgentCommandCode.KillProcess, new byte[0]);
            }
            public bool WaitForExit(int? milliseconds)
            {
                // A null timeout waits indefinitely; false means the exit reply has not arrived
                // yet.
                if (!this.processJob.WaitHandle.WaitOne(milliseconds ?? Timeout.Infinite))
                {
                    return false;
                }
                else
                {
                    if (this.processJob.ProtocolError != null)
                        throw this.processJob.ProtocolError;

                    // Failure replies are turned into exceptions the same way RunJob does.
                    if (this.processJob.ResponseCode == TcpResponseCode.ActionFailed)
                    {
                        var exceptionObject = this.processJob.CommandResponse as TcpAgentExceptionEnvelope;
                        if (exceptionObject != null)
                        {
                            throw exceptionObject.Exception;
                        }
                        else
                        {
                            throw new InvalidOperationException("Action failed.");
                        }
                    }

                    return true;
                }
            }

            public void Dispose()
            {
            }

            void ITcpAgentProcess.HandleOutputDataReceived(byte[] data)
            {
                lock (this.syncLock)
                {
                    string s = this.DecodeData(data);

                    try
                    {
                        // Exceptions from subscribers are swallowed, so a failing handler cannot
                        // turn into a protocol error for the job.
                        this.OnOutputDataReceived(new ProcessDataReceivedEventArgs(s));
                    }
                    catch { }
                }
            }
            void ITcpAgentProcess.HandleErrorDataReceived(byte[] data)
            {
                lock (this.syncLock)
                {
                    string s = this.DecodeData(data);

                    try
                    {
                        this.OnErrorDataReceived(new ProcessDataReceivedEventArgs(s));
                    }
                    catch { }
                }
            }
            void ITcpAgentProcess.HandleProcessExited(int exitCode)
            {
                lock (this.syncLock)
                {
                    // The exit code is stored before Exited is raised, so handlers already see
                    // ExitCode as set.
                    this.exitCode = exitCode;
                    this.hasExited = true;

                    try
                    {
                        this.OnExited(EventArgs.Empty);
                    }
                    catch { }
                }
            }

            protected virtual void OnExited(EventArgs e)
            {
                var handler = this.Exited;
                if (handler != null)
                    handler(this, e);
            }
            protected virtual void OnErrorDataReceived(ProcessDataReceivedEventArgs e)
            {
                this.ErrorDataReceived?.Invoke(this, e);
            }
            protected virtual void OnOutputDataReceived(ProcessDataReceivedEventArgs e)
            {
                this.OutputDataReceived?.Invoke(this, e);
            }
            /// <summary>
            /// Runs the polling Wait on a long-running task so it does not tie up a pool thread.
            /// </summary>
            public System.Threading.Tasks.Task WaitAsync(CancellationToken cancellationToken)
            {
                return System.Threading.Tasks.Task.Factory.StartNew(
                     () => this.Wait(cancellationToken),
                     System.Threading.Tasks.TaskCreationOptions.LongRunning
                );
            }

            public void Wait(CancellationToken cancellationToken)
            {
                // Polls in 100 ms steps and checks for cancellation after each one, so
                // cancellation is noticed within about 100 ms; protocol and agent errors from
                // WaitForExit propagate.
                while (!this.WaitForExit(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }
}
