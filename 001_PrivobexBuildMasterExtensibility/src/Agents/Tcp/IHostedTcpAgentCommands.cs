/*
 * Contracts for a TCP agent. The host exposes restart, platform, path, status, locking and
 * core-update operations. Each command runs against that host and writes and reads itself and its
 * response through binary writers and readers, and a logged command also takes a log callback.
 */
using System;
using System.IO;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    public interface ITcpAgentServiceHost
    {
        void Restart();
        string GetPlatform();
        string GetBinPath();
        string GetRemoteExecutionStatus();
        bool IsLocked();
        void Lock();
        void Unlock();
        void CommitCoreUpdate();
    }

    internal interface ITcpAgentCommand
    {
        object Execute(ITcpAgentServiceHost host);
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
        void SerializeResponse(object response, BinaryWriter writer);
        object DeserializeResponse(BinaryReader reader);
    }

    internal interface ILoggedTcpAgentCommand : ITcpAgentCommand
    {
        Action<MessageLevel, string> Log { set; }
    }
}
