/*
 * Adapts concrete agent commands to ITcpAgentCommand. Each explicit interface member forwards to a
 * protected virtual that subclasses override. The generic form carries a typed result and casts
 * the boxed response back to TResponse when serializing it. The non-generic form runs Execute for
 * its effect only: it returns null and neither writes nor reads a response. By default the
 * virtuals write nothing and read nothing, so a command with no fields needs no overrides.
 */
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal abstract class TcpAgentCommand<TResponse> : ITcpAgentCommand
    {
        protected abstract TResponse Execute(ITcpAgentServiceHost host);
        object ITcpAgentCommand.Execute(ITcpAgentServiceHost host)
        {
            return this.Execute(host);
        }
        void ITcpAgentCommand.Serialize(BinaryWriter writer)
        {
            this.Serialize(writer);
        }
        void ITcpAgentCommand.Deserialize(BinaryReader reader)
        {
            this.Deserialize(reader);
        }
        void ITcpAgentCommand.SerializeResponse(object response, BinaryWriter writer)
        {
            // Throws InvalidCastException if the boxed response is not a TResponse.
            this.SerializeResponse((TResponse)((object)response), writer);
        }
        object ITcpAgentCommand.DeserializeResponse(BinaryReader reader)
        {
            return this.DeserializeResponse(reader);
        }
        protected virtual void Serialize(BinaryWriter writer)
        {
        }
        protected virtual void Deserialize(BinaryReader reader)
        {
        }
        protected virtual void SerializeResponse(TResponse response, BinaryWriter writer)
        {
        }
        protected virtual TResponse DeserializeResponse(BinaryReader reader)
        {
            // By default the result reads back as null or zero, whatever the executed command
            // actually returned.
            return default(TResponse);
        }
    }
    internal abstract class TcpAgentCommand : ITcpAgentCommand
    {
        protected abstract void Execute(ITcpAgentServiceHost host);
        object ITcpAgentCommand.Execute(ITcpAgentServiceHost host)
        {
            this.Execute(host);
            return null;
        }
        void ITcpAgentCommand.Serialize(BinaryWriter writer)
        {
            this.Serialize(writer);
        }
        void ITcpAgentCommand.Deserialize(BinaryReader reader)
        {
            this.Deserialize(reader);
        }
        void ITcpAgentCommand.SerializeResponse(object response, BinaryWriter writer)
        {
        }
        object ITcpAgentCommand.DeserializeResponse(BinaryReader reader)
        {
            return null;
        }
        protected virtual void Serialize(BinaryWriter writer)
        {
        }
        protected virtual void Deserialize(BinaryReader reader)
        {
        }
    }
}
