/*
 * Shared base for commands that start a process on the agent and reply with its exit code as an
 * Int32. It holds the file name, arguments, working directory and environment variables, writes
 * them in a fixed order, and turns them into a RemoteProcessStartInfo for subclasses. A subclass's
 * Execute stores the started process in Process so that KillProcess can end it. The output
 * callbacks are not serialized and must be assigned on the receiving side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    internal abstract class LaunchProcessBase : TcpAgentCommand<int>
    {
        protected LaunchProcessBase()
        {
            // The setter is private and the dictionary is created here, so it is never null;
            // Deserialize adds into it rather than replacing it.
            this.EnvironmentVariables = new Dictionary<string, string>();
        }

        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public Dictionary<string, string> EnvironmentVariables { get; private set; }
        public Action<byte[]> SendProcessOutput { get; set; }
        public Action<byte[]> SendProcessError { get; set; }

        protected Privobex.Agents.LocalProcess Process { get; set; }

        /// <summary>
        /// Does nothing if no process has been stored yet, and swallows any exception from
        /// Terminate, so this call never throws.
        /// </summary>
        public void KillProcess()
        {
            try
            {
                this.Process?.Terminate();
            }
            catch
            {
            }
        }

        protected Privobex.Agents.RemoteProcessStartInfo GetAgentProcessStartInfo()
        {
            var psw = new Privobex.Agents.RemoteProcessStartInfo
            {
                FileName = this.FileName,
                Arguments = this.Arguments,
                WorkingDirectory = this.WorkingDirectory
            };

            foreach (var v in this.EnvironmentVariables)
            {
                // Assigning through the indexer overwrites a key the start info may already hold.
                psw.EnvironmentVariables[v.Key] = v.Value;
            }

            return psw;
        }
        protected override void Serialize(BinaryWriter writer)
        {
            // FileName must be non-null, because BinaryWriter rejects null strings; the other
            // strings are sent as "" when null and so arrive as empty strings.
            writer.Write(this.FileName);
            writer.Write(this.Arguments ?? "");
            writer.Write(this.WorkingDirectory ?? "");
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.EnvironmentVariables.Count);
            foreach (var kvp in this.EnvironmentVariables)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value ?? "");
            }
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.FileName = reader.ReadString();
            this.Arguments = reader.ReadString();
            this.WorkingDirectory = reader.ReadString();
            // Reads a count, then key and value pairs in the order Serialize wrote them.
            int envCount = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            for (int i = 0; i < envCount; i++)
            {
                string k = reader.ReadString();
                string v = reader.ReadString();
                this.EnvironmentVariables[k] = v;
            }
        }
        protected override void SerializeResponse(int response, BinaryWriter writer)
        {
            // A fixed four-byte Int32, matched by ReadInt32 below.
            writer.Write(response);
        }
        protected override int DeserializeResponse(BinaryReader reader)
        {
            return reader.ReadInt32();
        }
    }
}
