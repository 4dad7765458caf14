/*
 * Asks the agent host for its remote execution status and returns that string unchanged; the
 * command carries no request fields of its own, so only the response is serialized.
 */
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Extensibility.Actions;
using System.Web.Services.Protocols;
using Privobex.BuildMaster.Extensibility;
using System.IO;
using Privobex.Serialization;
using Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.GetRemoteExecutionStatus)]
    internal sealed class GetRemoteExecutionStatus : TcpAgentCommand<string>
    {
        public GetRemoteExecutionStatus() { }

        protected override string Execute(ITcpAgentServiceHost host)
        {
            return host.GetRemoteExecutionStatus();
        }
        /// <summary>
        /// The status travels as one length-prefixed string, which DeserializeResponse reads back
        /// as is.
        /// </summary>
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
