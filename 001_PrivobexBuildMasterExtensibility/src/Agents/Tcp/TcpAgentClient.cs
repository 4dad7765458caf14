/*
 * Implements the client side of the agent's chunked TCP protocol: each request goes out as a chunk
 * whose id identifies a Job. The base class's receive loop hands every incoming chunk to
 * ProcessChunk, which routes it to that job by id. Synchronous commands go through RunJob, which
 * blocks on the job's wait handle until a success, failure or protocol error arrives. Remote
 * processes are Jobs too; their output, error and exit chunks are forwarded to
 * TcpAgentProcessBase, which raises the IProcess events. The constructor must complete a handshake
 * before any other response is accepted, and a closed connection fails every pending job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal sealed class TcpAgentClient : TcpAgentClientBase
    {
        /// <summary>
        /// False until the server's signature is verified; until then ProcessChunk treats every
        /// matched chunk as the handshake reply.
        /// </summary>
        private bool handshakeReceived;
        /// <summary>
        /// Pending requests keyed by chunk id. The dictionary also serves as the lock that orders
        /// sending, registering and dispatching.
        /// </summary>
        private SortedList<int, Job> activeJobs = new SortedList<int, Job>();

        /// <summary>
        /// Receiving starts before the handshake is sent; otherwise the handshake reply would never
        /// be processed and SendHandshake would time out after 5 seconds. Construction throws if
        /// the handshake fails.
        /// </summary>
        public TcpAgentClient(TcpClient client, Stream stream, string securityToken, string endpointName)
            : base(client, stream, endpointName)
        {
            this.StartReceiving();
            this.SendHandshake(securityToken);
        }

        public object ExecuteCommand(ITcpAgentCommand command)
        {
            return this.RunJob(command, null);
        }
        public object ExecuteCommand(ILoggedTcpAgentCommand command, Action<MessageLevel, string> log)
        {
            return this.RunJob(command, log);
        }
        public IBinaryDataProcess GetBinaryProcess(AgentProcessStartInfo startInfo)
        {
            return new BinaryTcpAgentProcess(this, startInfo);
        }
        public ITextDataProcess GetProcess(AgentProcessStartInfo startInfo)
        {
            return new TextTcpAgentProcess(this, startInfo);
        }

        /// <summary>
        /// Runs under the activeJobs lock, so job callbacks such as Log and process event handlers
        /// execute while it is held. Terminal codes (the handshake reply, ActionSucceeded,
        /// ActionFailed) signal the waiter and remove the job. Streaming codes keep the job
        /// registered.
        /// </summary>
        protected override void ProcessChunk(TcpAgentClientBase.Chunk chunk)
        {
            lock (this.activeJobs)
            {
                Job job;
                if (!this.activeJobs.TryGetValue(chunk.Id, out job))
                {
                    Logger.Warning("Chunk (id={0}, code={1}) did not have a matching job", chunk.Id, (TcpResponseCode)chunk.Code);
                    return;
                }
                var responseCode = (TcpResponseCode)chunk.Code;
                job.ResponseCode = responseCode;

                try
                {
                    if (!this.handshakeReceived)
                    {
                        if (job.RequestCode != TcpAgentCommandCode.Handshake)
                            throw new InvalidDataException("Server did not respond to handshake.");
                        // The reply must hold at least 20 bytes; only the first 16 are read here,
                        // as a Guid compared with ServerSignature.
                        if (chunk.Data.Length < 20)
                            throw new InvalidDataException("Unexpected response from server.");

                        var reader = new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8);
                        var signature = new Guid(reader.ReadBytes(16));
                        if (signature != ServerSignature)
                            throw new InvalidDataException("Unexpected response from server.");

                        this.handshakeReceived = true;
                        // The response size limit is raised only after the signature has matched.
                        this.MaximumResponseSize = 536870911;

                        job.WaitHandle.Set();
                        this.activeJobs.Remove(job.Id);
                    }
                    else if (responseCode == TcpResponseCode.LogMessage)
                    {
                        // Payload layout: the first byte is the MessageLevel and the rest is UTF-8
                        // text, so a one-byte chunk yields an empty message.
                        var level = (MessageLevel)chunk.Data[0];
                        var message = Encoding.UTF8.GetString(chunk.Data, 1, chunk.Data.Length - 1);
                        this.LogDebug("LogMessage (id={0}, level={1}): {2}", job.Id, level, message);
                        if (job.Log != null)
                            job.Log(level, message);
                    }
                    else if (responseCode == TcpResponseCode.ActionSucceeded)
                    {
                        // Each command type decodes its own success payload.
                        job.CommandResponse = job.Command.DeserializeResponse(new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8));

                        this.LogDebug("ActionSucceeded (id={0}): {1}", job.Id, (job.CommandResponse ?? "null"));

                        // For process jobs the decoded response is the exit code, so it has to be
                        // a boxed int here.
                        if (job.Process != null)
                            job.Process.HandleProcessExited((int)job.CommandResponse);

                        job.WaitHandle.Set();
                        this.activeJobs.Remove(job.Id);
                    }
                    else if (responseCode == TcpResponseCode.ActionFailed)
                    {
                        // Failure payloads go through the generic deserializer. RunJob and
                        // WaitForExit then look for a TcpAgentExceptionEnvelope in the result.
                        job.CommandResponse = SlimBinaryFormatter.DeserializeFromByteArray(chunk.Data);

                        this.LogDebug("ActionFailed (id={0}): {1}", job.Id, (job.CommandResponse ?? "null"));

                        job.WaitHandle.Set();
                        this.activeJobs.Remove(job.Id);
                    }
                    else if (responseCode == TcpResponseCode.ProcessOutput)
                    {
                        this.LogDebug("ProcessOutput (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                        // Raw bytes go to the process object, which decodes them as text or
                        // binary.
                        job.Process.HandleOutputDataReceived(chunk.Data);
                    }
                    else if (responseCode == TcpResponseCode.ProcessError)
                    {
                        this.LogDebug("ProcessError (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                        job.Process.HandleErrorDataReceived(chunk.Data);
                    }
                    else if (responseCode == TcpResponseCode.JobOutput)
                    {
                        // The cast to RunJob means a JobOutput chunk for any other command type
                        // throws and fails the job in the catch below. The payload is handed over
                        // as a read-only stream.
                        this.LogDebug("JobOutput (id={0}): {1} bytes", job.Id, chunk.Data.Length);
                        ((RunJob)job.Command).Job.NotifyDataReceived(new MemoryStream(chunk.Data, false));
                    }
                }
                catch (KeyNotFoundException)
                {
                    // The job stays registered in this case and nobody is signaled.
                    Logger.Warning("Chunk (id={0}, code={1}) did not have a matching job", chunk.Id, (TcpResponseCode)chunk.Code);
                }
                catch (Exception ex)
                {
                    // if an error occurs while processing a chunk (with this id),
                    // we need to notify the job that is pending its return data
                    // so it won't be waiting on it forever
                    job.ProtocolError = ex;
                    // The waiter is released and the job removed before the exception is rethrown
                    // to the caller of ProcessChunk.
                    job.WaitHandle.Set();
                    this.activeJobs.Remove(job.Id);

                    throw;
                }
            }
        }
        /// <summary>
        /// Jobs are failed on a thread-pool thread, so base.OnConnectionClosed and its subscribers
        /// run without waiting for the activeJobs lock.
        /// </summary>
        protected override void OnConnectionClosed(EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                this.TerminateActiveJobs(new InvalidOperationException("The connection was closed unexpectedly."));
            });

            base.OnConnectionClosed(e);
        }

        /// <summary>
        /// Blocks without a timeout until ProcessChunk or TerminateActiveJobs signals the job. A
        /// protocol error takes precedence over the response code. An ActionFailed response
        /// rethrows the remote exception from its envelope, or a generic InvalidOperationException
        /// if there is none. Disposing the job closes its wait handle.
        /// </summary>
        private object RunJob(ITcpAgentCommand command, Action<MessageLevel, string> log)
        {
            using (var job = this.StartJob(command, log, null))
            {
                this.LogDebug("Waiting on job (id={0})...", job.Id);
                job.WaitHandle.WaitOne();

                this.LogDebug("Job (id={0}) completed: {1}", job.Id, job.ResponseCode);
                if (job.ProtocolError != null)
                    throw job.ProtocolError;
                if (job.ResponseCode == TcpResponseCode.ActionFailed)
                {
                    var envelope = job.CommandResponse as TcpAgentExceptionEnvelope;
                    if (envelope != null)
                        throw envelope.Exception;
                    else
                        throw new InvalidOperationException("Action failed.");
                }

                return job.CommandResponse;
            }
        }
        /// <summary>
        /// Sending and registering happen under the same lock that ProcessChunk takes, so a reply
        /// cannot be dispatched before its Job is in activeJobs. The command code comes from the
        /// TcpAgentCommandAttribute on the command's runtime type.
        /// </summary>
        private Job StartJob(ITcpAgentCommand command, Action<MessageLevel, string> log, ITcpAgentProcess process)
        {
            lock (this.activeJobs)
            {
                var attribute = command.GetType().GetCustomAttribute<TcpAgentCommandAttribute>();
                var code = attribute.Code;
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream, Encoding.UTF8);
                command.Serialize(writer);
                var id = this.SendChunk((byte)code, stream.ToArray());

                this.LogDebug("StartJob {0} (id={1})", code, id);
                var job = new Job { Id = id, RequestCode = code, Command = command, WaitHandle = new ManualResetEvent(false), Log = log, Process = process };
                this.activeJobs.Add(id, job);
                return job;
            }
        }
        /// <summary>
        /// Handshake payload: the 16-byte ClientSignature, then ProtocolVersion, then the security
        /// token as a length-prefixed UTF-8 string, empty when none is set.
        /// </summary>
        private void SendHandshake(string securityToken)
        {
            this.LogDebug("Sending handshake...");
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(ClientSignature.ToByteArray());
            writer.Write(ProtocolVersion);
            writer.Write(securityToken ?? string.Empty);

            Job job;
            lock (this.activeJobs)
            {
                var id = this.SendChunk((byte)TcpAgentCommandCode.Handshake, stream.ToArray());
                // The handshake job has no Command, which is why ProcessChunk handles it before
                // reaching any branch that uses Command.
                job = new Job { Id = id, RequestCode = TcpAgentCommandCode.Handshake, WaitHandle = new ManualResetEvent(false) };
                this.activeJobs.Add(id, job);
            }

            try
            {
                this.LogDebug("Waiting for handshake response...");
                // A reply that does not arrive within 5 seconds becomes a TimeoutException, which
                // is thrown below like any other protocol error.
                if (!job.WaitHandle.WaitOne(5000))
                    job.ProtocolError = new TimeoutException("Timeout waiting for handshake response.");

                if (job.ProtocolError != null)
                    throw job.ProtocolError;

                this.LogDebug("Handshake response received.");
            }
            finally
            {
                job.Dispose();
            }
        }

        /// <summary>
        /// Every pending job, including process jobs, is signaled with the same exception. Jobs are
        /// left in the dictionary, and any exception from setting a handle is swallowed so the
        /// remaining jobs are still reached.
        /// </summary>
        private void TerminateActiveJobs(Exception reason)
        {
            lock (this.activeJobs)
            {
                foreach (var job in this.activeJobs.Values)
                {
                    try
                    {
                        job.ProtocolError = reason;
                        job.WaitHandle.Set();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Per-request state shared between the sending thread and the receive path. ProcessChunk
        /// fills CommandResponse, ResponseCode or ProtocolError before it sets WaitHandle, and
        /// waiters read those values only after the handle is signaled.
        /// </summary>
        private sealed class Job : IDisposable
        {
            public int Id { get; set; }
            public TcpAgentCommandCode RequestCode { get; set; }
            public ITcpAgentCommand Command { get; set; }
            public object CommandResponse { get; set; }
            public ManualResetEvent WaitHandle { get; set; }
            public TcpResponseCode ResponseCode { get; set; }
            public Action<MessageLevel, string> Log { get; set; }
            /// <summary>
            /// Non-null only for process launches; ProcessChunk routes output, error and exit
            /// chunks to it.
            /// </summary>
            public ITcpAgentProcess Process { get; set; }
            public Exception ProtocolError { get; set; }
            public void Dispose()
            {
                this.WaitHandle.Close();
            }
        }
        private sealed class TextTcpAgentProcess : TcpAgentProcessBase<LaunchTextDataProcess, string>, ITextDataProcess
        {
            public TextTcpAgentProcess(TcpAgentClient client, AgentProcessStartInfo startInfo)
                : base(client, startInfo)
            {
            }
            /// <summary>
            /// Null or empty payloads decode to an empty string; anything else is read as UTF-8.
            /// </summary>
            protected override string DecodeData(byte[] data)
            {
                if (data == null || data.Length == 0)
                    return string.Empty;
                else
                    return Encoding.UTF8.GetString(data);
            }
        }
        private sealed class BinaryTcpAgentProcess : TcpAgentProcessBase<LaunchBinaryDataProcess, byte[]>, IBinaryDataProcess
        {
            public BinaryTcpAgentProcess(TcpAgentClient client, AgentProcessStartInfo startInfo)
                : base(client, startInfo)
            {
            }
            protected override byte[] DecodeData(byte[] data)
            {
                // Event handlers never receive a null array.
                return data ?? new byte[0];
            }
        }

        /// <summary>
        /// Wraps a remote process behind IProcess. Start sends the launch command as a Job
        /// registered with this object, ProcessChunk calls the ITcpAgentProcess members as chunks
        /// arrive, and WaitForExit waits on that same Job's handle. Events are raised under
        /// syncLock, so handlers for one process never run concurrently.
        /// </summary>
        private abstract class TcpAgentProcessBase<TLaunchCommand, TData> : IProcess, ITcpAgentProcess
            where TLaunchCommand : LaunchProcessBase, new()
            where TData : class
        {
            private TcpAgentClient client;
            private AgentProcessStartInfo startInfo;
            private Job processJob;
            private int exitCode;
            private bool hasExited;
            private bool hasStarted;
            private object syncLock = new object();

            protected TcpAgentProcessBase(TcpAgentClient client, AgentProcessStartInfo startInfo)
            {
                this.client = client;
                this.startInfo = startInfo;
            }

            public event EventHandler Exited;
            public event EventHandler<ProcessDataReceivedEventArgs<TData>> ErrorDataReceived;
            public event EventHandler<ProcessDataReceivedEventArgs<TData>> OutputDataReceived;

            /// <summary>
            /// Valid only after Start and after the exit chunk has arrived; before that it throws.
            /// </summary>
            public int ExitCode
            {
                get
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("The process has not been started.");
                    if (!this.hasExited)
                        throw new InvalidOperationException("The process has not exited.");

                    return this.exitCode;
                }
            }
            public bool HasExited
            {
                get
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("The process has not been started.");

                    return this.hasExited;
                }
            }
            public DateTime? StartTime { get; private set; }
            public DateTime? ExitTime { get; private set; }

            /// <summary>
            /// Marks the process as started under syncLock, so a second Start throws. Passing this
            /// to StartJob is what lets exit and output chunks reach this object.
            /// </summary>
            public void Start()
            {
                lock (this.syncLock)
                {
                    if (this.hasStarted)
                        throw new InvalidOperationException("The process has already been started.");

                    var command = new TLaunchCommand
                    {
                        FileName = this.startInfo.FileName,
                        Arguments = this.startInfo.Arguments,
                        WorkingDirectory = this.startInfo.WorkingDirectory
                    };
                    // Each entry of startInfo.EnvironmentVariables is copied into the launch
                    // command.
                    foreach (var line in this.startInfo.EnvironmentVariables)
                        ((LaunchProcessBase)command).EnvironmentVariables.Add(line.Key, line.Value);
                    this.hasStarted = true;
                    this.StartTime = DateTime.UtcNow;
                    this.processJob = this.client.StartJob(command, null, this);
                }
            }
            /// <summary>
            /// The state checks run under syncLock, but the kill request is sent after the lock is
            /// released, tagged with the process job's id.
            /// </summary>
            public void Kill()
            {
                lock (this.syncLock)
                {
                    if (!this.hasStarted)
                        throw new InvalidOperationException("The process has not been started.");
                    if (this.hasExited)
                        throw new InvalidOperationException("The process has already exited.");
                }

                this.client.SendResponse(this.processJob.Id, (byte)TcpAgentCommandCode.KillProcess, new byte[0]);
            }
            /// <summary>
            /// A null timeout becomes -1, which WaitOne treats as waiting indefinitely. Returns
            /// false on timeout. Once signaled, it throws as RunJob does for protocol errors and
            /// failures, and otherwise returns true.
            /// </summary>
            public bool WaitForExit(int? milliseconds)
            {
                if (this.processJob.WaitHandle.WaitOne(milliseconds ?? -1))
                {
                    if (this.processJob.ProtocolError != null)
                        throw this.processJob.ProtocolError;
                    if (this.processJob.ResponseCode == TcpResponseCode.ActionFailed)
                    {
                        var envelope = this.processJob.CommandResponse as TcpAgentExceptionEnvelope;
                        if (envelope != null)
                            throw envelope.Exception;
                        else
                            throw new InvalidOperationException("Action failed.");
                    }
                    else
                        return true;
                }
                else
                    return false;
            }
            public void Dispose()
            {
            }

            /// <summary>
            /// Exceptions from subscribers are swallowed so they never reach ProcessChunk, where
            /// they would fail and remove the process job.
            /// </summary>
            void ITcpAgentProcess.HandleOutputDataReceived(byte[] data)
            {
                lock (this.syncLock)
                {
                    var decodedData = this.DecodeData(data);
                    try
                    {
                        this.OnOutputDataReceived(new ProcessDataReceivedEventArgs<TData>(decodedData));
                    }
                    catch
                    {
                    }
                }
            }
            void ITcpAgentProcess.HandleErrorDataReceived(byte[] data)
            {
                lock (this.syncLock)
                {
                    var decodedData = this.DecodeData(data);
                    try
                    {
                        this.OnErrorDataReceived(new ProcessDataReceivedEventArgs<TData>(decodedData));
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Records the exit code before raising Exited, so handlers can read ExitCode.
            /// ProcessChunk calls this before signaling the job, so when WaitForExit returns true
            /// the exit is already recorded.
            /// </summary>
            void ITcpAgentProcess.HandleProcessExited(int exitCode)
            {
                lock (this.syncLock)
                {
                    this.exitCode = exitCode;
                    this.hasExited = true;

                    try
                    {
                        this.OnExited(EventArgs.Empty);
                    }
                    catch
                    {
                    }
                }
            }

            protected abstract TData DecodeData(byte[] data);
            protected virtual void OnExited(EventArgs e)
            {
                var handler = this.Exited;
                if (handler != null)
                    handler(this, e);
            }
            protected virtual void OnErrorDataReceived(ProcessDataReceivedEventArgs<TData> e)
            {
                var handler = this.ErrorDataReceived;
                if (handler != null)
                    handler(this, e);
            }
            protected virtual void OnOutputDataReceived(ProcessDataReceivedEventArgs<TData> e)
            {
                var handler = this.OutputDataReceived;
                if (handler != null)
                    handler(this, e);
            }
        }

        /// <summary>
        /// Callbacks through which ProcessChunk feeds a process job's chunks to its process object.
        /// </summary>
        private interface ITcpAgentProcess
        {
            void HandleOutputDataReceived(byte[] data);
            void HandleErrorDataReceived(byte[] data);
            void HandleProcessExited(int exitCode);
        }
    }
}
