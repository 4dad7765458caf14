/*
 * Sends a zipped core payload to the agent as one length-prefixed block. On execute the payload is
 * handed to AH.ExtractZip together with a _tmp folder under the host's bin path, and then
 * host.CommitCoreUpdate is called.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.UpdateCore)]
    internal sealed class UpdateCore : TcpAgentCommand
    {
        public UpdateCore()
        {
        }
        public byte[] ZippedCore { get; set; }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            // A null or empty payload is rejected before anything touches the disk.
            if (this.ZippedCore == null || this.ZippedCore.Length == 0)
                throw new ArgumentException("ZippedCore");

            string tmpDir = Path.Combine(host.GetBinPath(), "_tmp");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(tmpDir);
            AH.ExtractZip(new MemoryStream(this.ZippedCore), tmpDir);
            host.CommitCoreUpdate();
        }
        protected override void Serialize(BinaryWriter writer)
        {
            // ZippedCore must be non-null here, since its Length is read.
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.ZippedCore.Length);
            writer.Write(this.ZippedCore);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.ZippedCore = reader.ReadBytes(SlimBinaryFormatter.ReadLength(reader.BaseStream));
        }
    }
}
