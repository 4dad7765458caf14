/*
 * Asks the host for its remote execution status text and returns it as one string; the host must
 * return non-null, because BinaryWriter.Write rejects a null string.
 */
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.GetRemoteExecutionStatus)]
    internal sealed class GetRemoteExecutionStatus : TcpAgentCommand<string>
    {
        protected override string Execute(ITcpAgentServiceHost host)
        {
            return host.GetRemoteExecutionStatus();
        }
        protected override void SerializeResponse(string response, BinaryWriter writer)
        {
            writer.Write(response);
        }
        protected override string DeserializeResponse(BinaryReader reader)
        {
            return reader.ReadString();
        }
    }
}
