/*
 * Base class for one end of a framed, bidirectional agent connection over a TCP stream, used by
 * both the client and the host side. Every message is a chunk made of a 4-byte id, a 1-byte code,
 * a 4-byte payload length and the payload. Outgoing chunks are written synchronously under
 * streamLock. Incoming bytes arrive through a chain of BeginRead callbacks into a growing buffer
 * and are cut into whole chunks, each handed to ProcessChunk. Derived classes must call
 * StartReceiving once their own fields are set. A read of zero bytes, a read failure or a decode
 * failure ends the connection and raises ConnectionClosed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    public abstract class TcpAgentClientBase : IDisposable, INotifyConnectionClosed
    {
        /// <summary>
        /// The handshake payload opens with one of these as 16 raw bytes: the client sends
        /// ClientSignature, and the host answers with ServerSignature followed by ProtocolVersion.
        /// </summary>
        protected static readonly Guid ClientSignature = new Guid("DFB286FC-3114-45D0-9134-C58B44652841");
        protected static readonly Guid ServerSignature = new Guid("C5413454-4FA9-4C4E-B4EF-8973815A9011");
        protected static readonly int ProtocolVersion = 1;
        /// <summary>
        /// Shared random source, used only by GetInitialId to seed the chunk id counter.
        /// </summary>
        private static readonly RNGCryptoServiceProvider CryptoServiceProvider = new RNGCryptoServiceProvider();

        private TcpClient client;
        private Stream networkStream;
        private readonly object streamLock = new object();
        /// <summary>
        /// Ids start at a random 32-bit value and go up by one for each chunk sent through
        /// SendChunk.
        /// </summary>
        private int nextId = GetInitialId();
        /// <summary>
        /// Count of valid, not yet decoded bytes at the start of receiveBuffer; new reads append
        /// after them.
        /// </summary>
        private int receivedBytesCount;
        /// <summary>
        /// Starts at 4096 bytes and only ever grows, by doubling, in HandleDataReceived.
        /// </summary>
        private byte[] receiveBuffer = new byte[4096];
        /// <summary>
        /// Cached once so every BeginRead reuses the same callback delegate.
        /// </summary>
        private AsyncCallback dataReceivedHandler;

        protected TcpAgentClientBase(TcpClient client, Func<TcpClient, Stream> getStream)
            : this(client, getStream(client), null)
        {
        }
        protected TcpAgentClientBase(TcpClient client)
            : this(client, client.GetStream(), null)
        {
        }
        /// <summary>
        /// Both shorter constructors pass a null endpointName, so their log lines carry no prefix.
        /// </summary>
        protected TcpAgentClientBase(TcpClient client, Stream stream, string endpointName)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            if (stream == null)
                throw new ArgumentNullException("stream");

            this.EndpointName = endpointName;
            // Incoming payloads longer than 1000 bytes make TryDecodeResponse throw, which
            // disconnects the connection, until a derived class raises this limit.
            this.MaximumResponseSize = 1000;

            this.client = client;
            this.networkStream = stream;
            this.dataReceivedHandler = this.HandleDataReceived;
        }

        public event EventHandler ConnectionClosed;

        public string EndpointName { get; private set; }
        protected int MaximumResponseSize { get; set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts reading; derived classes call it at the end of their constructor, once their own fields are set.
        /// </summary>
        protected void StartReceiving()
        {
            this.networkStream.BeginRead(this.receiveBuffer, 0, this.receiveBuffer.Length, this.dataReceivedHandler, null);
        }
        /// <summary>
        /// Takes the next id, writes the frame and returns that id so the caller can match later
        /// chunks carrying the same id. Allocation and write share streamLock, so concurrent
        /// senders never interleave frame bytes or reuse an id.
        /// </summary>
        protected int SendChunk(byte code, byte[] data)
        {
            this.LogDebug("Sending chunk (code {0}): {1} bytes", code, data.Length);

            lock (this.streamLock)
            {
                var chunkId = this.nextId;
                this.SendData(chunkId, code, data);
                this.nextId++;
                return chunkId;
            }
        }
        /// <summary>
        /// Replies under an id chosen by the caller and leaves the counter untouched; it uses the
        /// same lock as SendChunk.
        /// </summary>
        protected void SendResponse(int id, byte code, byte[] data)
        {
            this.LogDebug("Sending response (id {0}, code {1}): {2} bytes", id, code, data.Length);

            lock (this.streamLock)
            {
                this.SendData(id, code, data);
            }
        }
        protected virtual void OnConnectionClosed(EventArgs e)
        {
            var closed = this.ConnectionClosed;
            if (closed != null)
                closed(this, e);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                this.Disconnect();
        }
        /// <summary>
        /// Disposes the client, then the stream, and raises ConnectionClosed only when the client
        /// reported itself connected beforehand. A second call finds both fields null and raises
        /// nothing.
        /// </summary>
        protected void Disconnect()
        {
            var hadClient = false;
            this.LogDebug("Disconnecting...");

            if (this.client != null)
            {
                hadClient = this.client.Connected;
                ((IDisposable)this.client).Dispose();
                this.client = null;
            }
            this.LogDebug("Closed client");

            if (this.networkStream != null)
            {
                this.networkStream.Dispose();
                this.networkStream = null;
            }
            this.LogDebug("Closed stream");

            if (hadClient)
            {
                this.LogDebug("Raising ConnectionClosed event");
                this.OnConnectionClosed(EventArgs.Empty);
            }
            this.LogDebug("Disconnected");
        }
        protected abstract void ProcessChunk(Chunk chunk);

        protected void LogDebug(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            if (string.IsNullOrWhiteSpace(this.EndpointName))
                Logger.Debug(message);
            else
                Logger.Debug(this.EndpointName + ": " + message);
        }
        protected void LogDebug(string format, object arg0)
        {
            this.LogDebug(string.Format(format, arg0));
        }
        protected void LogDebug(string format, object arg0, object arg1)
        {
            this.LogDebug(string.Format(format, arg0, arg1));
        }
        protected void LogDebug(string format, object arg0, object arg1, object arg2)
        {
            this.LogDebug(string.Format(format, arg0, arg1, arg2));
        }
        protected void LogDebug(string format, params object[] args)
        {
            if (args == null)
                throw new ArgumentNullException("args");

            this.LogDebug(string.Format(format, args));
        }

        /// <summary>
        /// Read-completion callback. It appends the new bytes, decodes and processes every complete
        /// chunk, grows the buffer if nearly full, then issues the next read.
        /// </summary>
        private void HandleDataReceived(IAsyncResult ar)
        {
            int byteCount;
            try
            {
                byteCount = this.networkStream.EndRead(ar);
                this.LogDebug("Received {0} bytes", byteCount);
            }
            catch (Exception ex)
            {
                byteCount = 0;
                this.LogDebug("Exception in on EndRead: {0}", ex);
            }

            // Zero bytes, whether returned by EndRead or substituted after an exception, is
            // treated as the peer closing; no further read is issued.
            if (byteCount == 0)
            {
                this.LogDebug("Raising ConnectionClosed event...");
                this.OnConnectionClosed(EventArgs.Empty);
                return;
            }

            this.receivedBytesCount += byteCount;

            try
            {
                Chunk chunk;
                // One read can hold several chunks or only part of one; leftover bytes stay
                // buffered until the next read completes them.
                while (this.TryDecodeResponse(out chunk))
                {
                    this.LogDebug("Chunk received (id={0}, code={1}, length={2}); processing...", chunk.Id, chunk.Code, chunk.Data.Length);
                    this.ProcessChunk(chunk);
                    this.LogDebug("Chunk (id={0}) processed", chunk.Id);
                }
            }
            catch (Exception ex)
            {
                this.LogDebug("Error while decoding response: {0}", ex);
                Logger.Log(MessageLevel.Error, ex.Message, "TCP Agent", ex.StackTrace);
                this.Disconnect();
                return;
            }

            // resize if necessary
            if (this.receivedBytesCount >= this.receiveBuffer.Length - 100)
                Array.Resize(ref this.receiveBuffer, this.receiveBuffer.Length * 2);

            // request more, writing into buffer
            var stream = this.networkStream;
            if (stream == null)
                return;

            try
            {
                // Writes after the bytes already kept, into whatever room remains.
                stream.BeginRead(this.receiveBuffer, this.receivedBytesCount, this.receiveBuffer.Length - this.receivedBytesCount, this.dataReceivedHandler, null);
            }
            catch (Exception ex)
            {
                this.LogDebug("Exception in on BeginRead: {0}", ex);
                this.LogDebug("Raising ConnectionClosed event...");
                this.OnConnectionClosed(EventArgs.Empty);
            }
        }
        /// <summary>
        /// Returns false until a whole frame is buffered. For example, with 20 bytes buffered and a
        /// length of 5, the frame uses 14 bytes; the other 6 bytes move to the front and the count
        /// becomes 6.
        /// </summary>
        private bool TryDecodeResponse(out Chunk response)
        {
            response = default(Chunk);

            // id + code + length = 9
            if (this.receivedBytesCount < 9)
                return false;

            var length = BitConverter.ToInt32(this.receiveBuffer, 5);
            // The limit is checked on the header alone, so an oversized or foreign length fails at
            // once instead of waiting for its payload.
            if (length > this.MaximumResponseSize)
                throw new InvalidOperationException(string.Format("Maximum response length exceeded ({0}). This is usually caused by attempting to connect to the wrong type of server or agent. Verify that the configured host name and port are correct.", this.client.Client.RemoteEndPoint));

            // 9 = id + code + length
            if (this.receivedBytesCount < 9 + length)
                return false;

            // Reads the id, code and payload straight from the front of the buffer, where every
            // complete frame starts.
            var chunkId = BitConverter.ToInt32(this.receiveBuffer, 0);
            var code = this.receiveBuffer[4];
            var data = new byte[length];
            Array.Copy(this.receiveBuffer, 9, data, 0, length);

            // Shifts the bytes after this frame to offset 0 so the next frame also starts at the
            // front.
            Array.Copy(this.receiveBuffer, 9 + length, this.receiveBuffer, 0, this.receivedBytesCount - 9 - length);
            this.receivedBytesCount -= 9 + length;

            response = new Chunk { Id = chunkId, Code = code, Data = data };
            return true;
        }
        /// <summary>
        /// Builds the frame with the id and length written byte by byte, low byte first. For
        /// example, a 300-byte payload gives length bytes 0x2C 0x01 0x00 0x00 and a 309-byte frame.
        /// </summary>
        private void SendData(int id, byte code, byte[] data)
        {
            var buffer = new byte[data.Length + 9];

            buffer[0] = (byte)(id & 0xFF);
            buffer[1] = (byte)((id >> 8) & 0xFF);
            buffer[2] = (byte)((id >> 16) & 0xFF);
            buffer[3] = (byte)((id >> 24) & 0xFF);

            buffer[4] = code;

            buffer[5] = (byte)(data.Length & 0xFF);
            buffer[6] = (byte)((data.Length >> 8) & 0xFF);
            buffer[7] = (byte)((data.Length >> 16) & 0xFF);
            buffer[8] = (byte)((data.Length >> 24) & 0xFF);
            data.CopyTo(buffer, 9);

            // A blocking write; callers hold streamLock so frames reach the stream whole.
            this.networkStream.Write(buffer, 0, buffer.Length);
        }

        private static int GetInitialId()
        {
            var bytes = new byte[4];
            CryptoServiceProvider.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// One decoded frame: the sender's id, the message code and a payload array of exactly the
        /// declared length.
        /// </summary>
        protected struct Chunk
        {
            public int Id;
            public byte Code;
            public byte[] Data;
        }
    }
}
