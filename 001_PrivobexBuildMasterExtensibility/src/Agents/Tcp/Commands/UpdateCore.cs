/*
 * Sends a zipped set of core files, length-prefixed, to the agent. The agent passes them with a
 * _tmp folder under its bin path to AH.ExtractZip and then calls CommitCoreUpdate.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.UpdateCore)]
    internal sealed class UpdateCore : TcpAgentCommand
    {
        public byte[] ZippedCore { get; set; }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            // Null or empty data is rejected before anything is written to disk, and
            // CommitCoreUpdate is reached only if the unpacking call returns without throwing.
            if (this.ZippedCore == null || this.ZippedCore.Length == 0)
                throw new ArgumentException("ZippedCore");

            var tmpPath = Path.Combine(host.GetBinPath(), "_tmp");
            Directory.CreateDirectory(tmpPath);
            AH.ExtractZip(new MemoryStream(this.ZippedCore), tmpPath);
            host.CommitCoreUpdate();
        }
        protected override void Serialize(BinaryWriter writer)
        {
            // ZippedCore must be non-null here, because its Length is read first.
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.ZippedCore.Length);
            writer.Write(this.ZippedCore);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.ZippedCore = reader.ReadBytes(SlimBinaryFormatter.ReadLength(reader.BaseStream));
        }
    }
}
