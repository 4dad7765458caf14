/*
 * Serves one agent connection. It checks the client's handshake and security token, then turns
 * each incoming chunk into a command object chosen by its code, runs it on the thread pool, and
 * sends back the serialized result or exception under the same chunk id. Process and job commands
 * are tracked by chunk id, so a later KillProcess chunk can stop a process and a closed connection
 * can stop everything still running. Commands that log, launch processes or run jobs get delegates
 * that stream log lines and output back while they run. The handshake must come first; until it
 * succeeds, no other chunk is dispatched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// A Tcp agent client that is hosted by the service to forward extension behavior to a remote agent.
    /// </summary>
    public sealed class TcpAgentHost : TcpAgentClientBase
    {
        /// <summary>
        /// Maps each command code to its command type; it is built once by the static constructor
        /// and only read afterwards.
        /// </summary>
        private static readonly SortedList<TcpAgentCommandCode, Type> commandTypes;

        private ITcpAgentServiceHost host;
        private bool handshakeReceived;
        private string expectedSecurityToken;

        /// <summary>
        /// Keyed by the chunk id of the request that started each entry. Each table is guarded by
        /// locking the dictionary itself, because chunk processing, task continuations and
        /// connection cleanup reach it from different threads.
        /// </summary>
        private Dictionary<int, LaunchProcessBase> activeProcesses = new Dictionary<int, LaunchProcessBase>();
        private Dictionary<int, RunJob> activeRemoteJobs = new Dictionary<int, RunJob>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpAgentHost"/> class.
        /// </summary>
        /// <param name="client">The TCP client used to communicate with other services.</param>
        /// <param name="host">The object used for accessing BuildMaster internal information.</param>
        /// <param name="securityToken">The expected security token.</param>
        public TcpAgentHost(TcpClient client, ITcpAgentServiceHost host, string securityToken)
            : base(client)
        {
            this.host = host;
            this.expectedSecurityToken = securityToken;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcpAgentHost"/> class.
        /// </summary>
        /// <param name="client">The TCP client used to communicate with other services.</param>
        /// <param name="host">The object used for accessing BuildMaster internal information.</param>
        /// <param name="securityToken">The expected security token.</param>
        /// <param name="certificateName">The friendly name of the certificate on the local machine.</param>
        public TcpAgentHost(TcpClient client, ITcpAgentServiceHost host, string securityToken, string certificateName)
            : base(client, c => GetSslStream(c, certificateName))
        {
            this.host = host;
            this.expectedSecurityToken = securityToken;
        }

        static TcpAgentHost()
        {
            commandTypes = new SortedList<TcpAgentCommandCode, Type>();

            Type[] types;
            try
            {
                // If some types fail to load, the ones that did load are still registered;
                // ex.Types holds null for the failures, and IsAssignableFrom rejects those.
                types = typeof(ITcpAgentCommand).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            // Every concrete command type needs a TcpAgentCommandAttribute with a code no other
            // type uses; a missing attribute or a repeated code makes this type initializer throw.
            foreach (var type in types.Where(t => typeof(ITcpAgentCommand).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                commandTypes.Add(type.GetCustomAttribute<TcpAgentCommandAttribute>().Code, type);
        }

        /// <summary>
        /// Processes an incoming message.
        /// </summary>
        /// <param name="chunk">The chunk of data received.</param>
        protected override void ProcessChunk(TcpAgentClientBase.Chunk chunk)
        {
            var code = (TcpAgentCommandCode)chunk.Code;

            if (!handshakeReceived)
            {
                try
                {
                    if (code != TcpAgentCommandCode.Handshake)
                        throw new InvalidDataException("Expected handshake from client.");

                    // 21 bytes is the smallest valid handshake: a 16-byte signature, a 4-byte
                    // protocol version, and at least the one-byte length prefix of the token
                    // string.
                    if (chunk.Data.Length < 21)
                        throw new InvalidDataException("Invalid handshake from client.");

                    var reader = new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8);
                    var signature = new Guid(reader.ReadBytes(16));
                    if (signature != ClientSignature)
                        throw new InvalidDataException("Invalid handshake from client.");

                    var protocolVersion = reader.ReadInt32();
                    // A null expected token is compared as empty, so a host without a token
                    // accepts only clients that send an empty one.
                    if (reader.ReadString() != (this.expectedSecurityToken ?? string.Empty))
                        throw new InvalidDataException("Invalid security token.");

                    // The reply is the 16-byte server signature followed by the 4-byte protocol
                    // version, 20 bytes in all, sent under the handshake chunk's id with response
                    // code 0.
                    var handshakeResponseStream = new MemoryStream(20);
                    var writer = new BinaryWriter(handshakeResponseStream, Encoding.UTF8);
                    writer.Write(ServerSignature.ToByteArray());
                    writer.Write(ProtocolVersion);
                    this.SendResponse(chunk.Id, 0, handshakeResponseStream.ToArray());
                }
                catch (Exception ex)
                {
                    // Failures are logged and rethrown, leaving handshakeReceived false so that no
                    // command gets processed.
                    Logger.Error(ex.Message);
                    throw;
                }

                // The flag and the larger limit are set only after a valid handshake;
                // Int32.MaxValue >> 2 is 536,870,911 bytes.
                this.handshakeReceived = true;

                // raise up the response size limitation to a really ridiculous number
                this.MaximumResponseSize = Int32.MaxValue >> 2;
                return;
            }

            // A kill request carries the chunk id of the launch request it targets. An id with no
            // matching process is ignored, and no response is sent in either case.
            if (code == TcpAgentCommandCode.KillProcess)
            {
                lock (this.activeProcesses)
                {
                    LaunchProcessBase process;
                    if (this.activeProcesses.TryGetValue(chunk.Id, out process))
                        process.KillProcess();
                }
                return;
            }

            // A fresh command instance is created for each chunk; a code with no registered type
            // makes the indexer throw here, before any response is sent.
            var command = (ITcpAgentCommand)Activator.CreateInstance(commandTypes[code]);
            try
            {
                command.Deserialize(new BinaryReader(new MemoryStream(chunk.Data, false), Encoding.UTF8));
            }
            catch (Exception ex)
            {
                // A request that can't be deserialized is answered at once with an Exception
                // response and is never executed.
                var exceptionBytes = SlimBinaryFormatter.SerializeToByteArray(new TcpAgentExceptionEnvelope(ex));
                this.SendResponse(chunk.Id, (int)TcpAgentResponseCode.Exception, exceptionBytes);
                return;
            }

            var loggedCommand = command as ILoggedTcpAgentCommand;
            if (loggedCommand != null)
            {
                var chunkId = chunk.Id;
                // Log lines travel as LogMessage responses under the request's chunk id, so the
                // client can match them to the running command.
                loggedCommand.Log = (l, m) => this.LogMessage(chunkId, l, m);
            }

            var processCommand = command as LaunchProcessBase;
            if (processCommand != null)
            {
                lock (this.activeProcesses)
                {
                    var chunkId = chunk.Id;
                    processCommand.SendProcessOutput = o => this.SendResponse(chunkId, (int)TcpAgentResponseCode.ProcessOutput, o);
                    processCommand.SendProcessError = e => this.SendResponse(chunkId, (int)TcpAgentResponseCode.ProcessError, e);
                    // Registered before execution starts, so a KillProcess chunk that arrives
                    // mid-run finds the process; a second launch with the same chunk id makes Add
                    // throw.
                    this.activeProcesses.Add(chunkId, processCommand);
                }
            }

            var jobCommand = command as RunJob;
            if (jobCommand != null)
            {
                lock (this.activeRemoteJobs)
                {
                    var chunkId = chunk.Id;
                    jobCommand.SendJobOutput = a => this.SendResponse(chunkId, (int)TcpAgentResponseCode.JobOutput, a);
                    this.activeRemoteJobs.Add(chunkId, jobCommand);
                }
            }

            // Execution runs off the receiving thread, so further chunks, including kill requests,
            // keep being processed while the command runs.
            Task.Factory.StartNew<byte[]>(() =>
            {
                var response = command.Execute(this.host);
                var responseStream = new MemoryStream();
                var responseWriter = new BinaryWriter(responseStream, Encoding.UTF8);
                command.SerializeResponse(response, responseWriter);
                return responseStream.ToArray();
            })
            .ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // The task's AggregateException is unwrapped so that the envelope carries the
                    // command's own exception.
                    var ex = t.Exception.InnerException;
                    var exceptionBytes = SlimBinaryFormatter.SerializeToByteArray(new TcpAgentExceptionEnvelope(ex));
                    this.SendResponse(chunk.Id, (int)TcpAgentResponseCode.Exception, exceptionBytes);
                }
                else
                {
                    this.SendResponse(chunk.Id, (int)TcpAgentResponseCode.Success, t.Result);
                }
            })
            .ContinueWith(t =>
            {
                // A failure to send the reply is only logged, and the process entry is removed
                // whether or not the send worked.
                if (t.Exception != null)
                    Logger.Error("Unable to send response: " + t.Exception.ToString());
                if (processCommand != null)
                {
                    lock (this.activeProcesses)
                        this.activeProcesses.Remove(chunk.Id);
                }
            });
        }
        protected override void OnConnectionClosed(EventArgs e)
        {
            // Cleanup runs on the thread pool, so closing the connection doesn't wait on the
            // locks, the process kills or the job cancellations.
            ThreadPool.QueueUserWorkItem(_ => this.TerminateAllProcesses());
            ThreadPool.QueueUserWorkItem(_ => this.TerminateAllRemoteJobs());
            base.OnConnectionClosed(e);
        }

        private static Stream GetSslStream(TcpClient client, string certificateName)
        {
            var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);

            // Takes the first certificate in the local machine store whose friendly name matches.
            var certificate = store.Certificates.Cast<X509Certificate2>().Where(c => c.FriendlyName == certificateName).FirstOrDefault();

            var result = new SslStream(client.GetStream(), false);
            // The TLS handshake runs synchronously as the server, inside the stream factory that
            // was given to the base constructor.
            result.AuthenticateAsServer(certificate);
            return result;
        }
        private void LogMessage(int id, MessageLevel level, string message)
        {
            // The payload is one level byte followed by the UTF-8 bytes of the message; "hi" gives
            // 3 bytes: the level, then 0x68 0x69.
            var messageBytes = new byte[PrivobexLib.UTF8Encoding.GetByteCount(message) + 1];
            messageBytes[0] = (byte)level;
            PrivobexLib.UTF8Encoding.GetBytes(message, 0, message.Length, messageBytes, 1);
            this.SendResponse(id, (int)TcpAgentResponseCode.LogMessage, messageBytes);
        }
        private void TerminateAllProcesses()
        {
            lock (this.activeProcesses)
            {
                // Iterates over a copy and swallows each kill's failure, so one process that can't
                // be killed doesn't stop the rest; the table is then emptied.
                foreach (var process in this.activeProcesses.Values.ToArray())
                {
                    try
                    {
                        process.KillProcess();
                    }
                    catch { }
                }

                this.activeProcesses.Clear();
            }
        }
        private void TerminateAllRemoteJobs()
        {
            lock (this.activeRemoteJobs)
            {
                // Each job's Job.Cancel is attempted over a copy, failures are ignored, and the
                // table is then cleared.
                foreach (var job in this.activeRemoteJobs.Values.ToArray())
                {
                    try
                    {
                        job.Job.Cancel();
                    }
                    catch { }
                }

                this.activeRemoteJobs.Clear();
            }
        }
    }
}
