/*
 * A TCP agent command writes and reads itself and its response through binary streams, and Execute
 * runs it against a service host.
 */
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    interface ITcpAgentCommand
    {
        object Execute(ITcpAgentServiceHost host);
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
        void SerializeResponse(object response, BinaryWriter writer);
        object DeserializeResponse(BinaryReader reader);
    }
}
