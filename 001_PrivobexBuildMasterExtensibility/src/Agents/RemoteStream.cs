/*
 * Agent-side half of the remote file stream: opened FileStreams are kept in a process-wide
 * dictionary keyed by a new GUID, and callers get back a small serializable handle that holds only
 * that id. Each later call on the handle looks the stream up by id while holding a lock on the
 * dictionary, so operations on all open streams run one at a time. Close removes and disposes the
 * stream; any other call on a handle whose id is no longer present throws from the dictionary
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Handle serialized back to the caller; only StreamId is persisted, so its methods have to be
    /// run on the process that opened the stream.
    /// </summary>
    [Serializable]
    [SlimSerializable]
    internal sealed class RemoteStream
    {
        /// <summary>
        /// Shared by every handle in the process and also used as the lock object for each
        /// operation.
        /// </summary>
        private static Dictionary<Guid, Stream> OpenStreams = new Dictionary<Guid, Stream>();

        [Persistent]
        public Guid StreamId { get; set; }

        public static RemoteStream Open(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            lock (OpenStreams)
            {
                // FileShare.ReadWrite lets other handles open the same file for reading and
                // writing at the same time.
                var fileStream = new FileStream(fileName, fileMode, fileAccess, FileShare.ReadWrite);
                var streamId = Guid.NewGuid();
                OpenStreams.Add(streamId, fileStream);
                return new RemoteStream { StreamId = streamId };
            }
        }
        /// <summary>
        /// Trims the result to the number of bytes read, e.g. a 4096-byte request that reads 300
        /// returns a 300-byte array, and one at end of file returns an empty array.
        /// </summary>
        public byte[] Read(int length)
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                var data = new byte[length];
                int readLength = stream.Read(data, 0, data.Length);
                if (readLength < length)
                    Array.Resize(ref data, readLength);
                return data;
            }
        }
        public void Write(byte[] buffer)
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                stream.Write(buffer, 0, buffer.Length);
            }
        }
        public long Seek(long offset, SeekOrigin origin)
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                return stream.Seek(offset, origin);
            }
        }
        public long GetPosition()
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                return stream.Position;
            }
        }
        public long GetLength()
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                return stream.Length;
            }
        }
        public void SetLength(long length)
        {
            lock (OpenStreams)
            {
                var stream = OpenStreams[this.StreamId];
                stream.SetLength(length);
            }
        }
        /// <summary>
        /// Uses TryGetValue, so closing an id that is already closed or unknown does nothing
        /// instead of throwing.
        /// </summary>
        public void Close()
        {
            lock (OpenStreams)
            {
                Stream stream;
                if (OpenStreams.TryGetValue(this.StreamId, out stream))
                {
                    OpenStreams.Remove(this.StreamId);
                    stream.Dispose();
                }
            }
        }
    }
}
