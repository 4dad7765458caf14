/*
 * Two agent commands act on zip archives on the machine running them. One builds an archive at
 * TargetFileName from SourcePath through Zipper, and the other unpacks SourceFileName into
 * TargetPath, passing Overwrite along. Their inputs are Persistent properties, and both return
 * null because they produce no result value.
 */
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
#pragma warning disable 1591
    internal sealed class CreateZipFile : SoapAgentCommand
    {
        [Persistent]
        public string TargetFileName { get; set; }
        [Persistent]
        public string SourcePath { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            Zipper.CreateZip(this.TargetFileName, this.SourcePath);
            return null;
        }
    }

    internal sealed class ExtractZipFile : SoapAgentCommand
    {
        [Persistent]
        public string SourceFileName { get; set; }
        [Persistent]
        public string TargetPath { get; set; }
        [Persistent]
        public bool Overwrite { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            Util.Files.ExtractZipFile(this.SourceFileName, this.TargetPath, this.Overwrite);
            return null;
        }
    }
#pragma warning restore 1591
}
