/*
 * Unpacks a zipped core into a _tmp folder under the host's bin path and then asks the host to
 * commit it, so extraction must finish before the commit. A null or empty archive is rejected
 * before anything is written.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class UpdateCore : SoapAgentCommand
    {
        [Persistent]
        public byte[] ZippedCore { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            if (this.ZippedCore == null || this.ZippedCore.Length == 0)
                throw new ArgumentException("ZippedCore");

            string tmp = Path.Combine(host.GetBinPath(), "_tmp");
            Directory.CreateDirectory(tmp);
            Privobex.AH.ExtractZip(new MemoryStream(this.ZippedCore), tmp);
            host.CommitCoreUpdate();

            return null;
        }
    }
}
