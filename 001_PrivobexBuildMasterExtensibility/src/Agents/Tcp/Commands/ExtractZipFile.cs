/*
 * Tells the agent to unpack the zip file at SourceFileName into TargetPath through
 * Util.Files.ExtractZipFile, passing the Overwrite flag along.
 */
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.ExtractZipFile)]
    internal sealed class ExtractZipFile : TcpAgentCommand
    {
        public string SourceFileName { get; set; }
        public string TargetPath { get; set; }
        public bool Overwrite { get; set; }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            Util.Files.ExtractZipFile(this.SourceFileName, this.TargetPath, this.Overwrite);
        }
        /// <summary>
        /// Fields are written and read in the same order; both paths must be non-null, because
        /// BinaryWriter.Write throws on a null string.
        /// </summary>
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(this.SourceFileName);
            writer.Write(this.TargetPath);
            writer.Write(this.Overwrite);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.SourceFileName = reader.ReadString();
            this.TargetPath = reader.ReadString();
            this.Overwrite = reader.ReadBoolean();
        }
    }
}
