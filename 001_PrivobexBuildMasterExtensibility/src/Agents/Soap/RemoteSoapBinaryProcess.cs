using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Agents.Soap.Commands;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    /// <summary>
    /// Provides a wrapper around a process to perform an operation, and allows you to detect when the process has completed 
    /// Used on server to track remote process on an agent via SOAP.
    /// </summary>
    internal sealed class RemoteSoapBinaryProcess : RemoteSoapProcessBase<ExecuteCommandLineBinary, byte[]>, IBinaryDataProcess
    {
        public RemoteSoapBinaryProcess(AgentProcessStartInfo startInfo, SoapAgent agent)
            : base(startInfo, agent) { }

        /// <summary>
        /// A null or zero-length block yields no events, so listeners never get an empty array. Any
        /// other block is passed on whole as one event.
        /// </summary>
        protected override IEnumerable<byte[]> DecodeData(byte[] data)
        {
            if (data == null || data.Length < 1)
                return Enumerable.Empty<byte[]>();
            else
                return new byte[][] { data };
        }
    }
}
