/*
 * Base classes that adapt typed agent commands to the untyped ITcpAgentCommand interface, plus the
 * attribute that assigns each command its wire code. The generic base maps the interface calls
 * onto typed overrides. The non-generic base is for commands with no result: it always returns
 * null and sends no response payload. Every virtual defaults to doing nothing, so a command
 * overrides only the parts it carries data for.
 */
using System;
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// Base for commands that return a TResponse.
    /// </summary>
    internal abstract class TcpAgentCommand<TResponse> : ITcpAgentCommand
    {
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
            // The cast throws if the response object is not a TResponse.
            this.SerializeResponse((TResponse)response, writer);
        }
        object ITcpAgentCommand.DeserializeResponse(BinaryReader reader)
        {
            return this.DeserializeResponse(reader);
        }

        protected abstract TResponse Execute(ITcpAgentServiceHost host);

        protected virtual void Serialize(BinaryWriter writer)
        {
        }
        protected virtual void Deserialize(BinaryReader reader)
        {
        }
        protected virtual void SerializeResponse(TResponse response, BinaryWriter writer)
        {
        }
        /// <summary>
        /// Without an override, the client receives default(TResponse), such as null or 0, whatever
        /// the payload holds.
        /// </summary>
        protected virtual TResponse DeserializeResponse(BinaryReader reader)
        {
            return default(TResponse);
        }
    }

    /// <summary>
    /// Base for commands with no result; the response payload is ignored on both sides.
    /// </summary>
    internal abstract class TcpAgentCommand : ITcpAgentCommand
    {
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

        protected abstract void Execute(ITcpAgentServiceHost host);

        protected virtual void Serialize(BinaryWriter writer)
        {
        }
        protected virtual void Deserialize(BinaryReader reader)
        {
        }
    }

    /// <summary>
    /// StartJob reads this code from the command's concrete type. Because Inherited is false, each
    /// command class must declare its own attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
    internal sealed class TcpAgentCommandAttribute : Attribute
    {
        public TcpAgentCommandAttribute(TcpAgentCommandCode code)
        {
            this.Code = code;
        }

        public TcpAgentCommandCode Code { get; private set; }
    }
}
