/*
 * Agent command that zips a source path into a target file on the agent. Both paths travel as
 * length-prefixed strings, target first, so Serialize and Deserialize must keep that order.
 */
using System.IO;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.CreateZipFile)]
    internal sealed class CreateZipFile : TcpAgentCommand
    {
        public string TargetFileName { get; set; }
        public string SourcePath { get; set; }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            // The host argument goes unused; the work is done entirely by Zipper.CreateZip with
            // the two received paths.
            Zipper.CreateZip(this.TargetFileName, this.SourcePath);
        }
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(this.TargetFileName);
            writer.Write(this.SourcePath);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.TargetFileName = reader.ReadString();
            this.SourcePath = reader.ReadString();
        }
    }
}
