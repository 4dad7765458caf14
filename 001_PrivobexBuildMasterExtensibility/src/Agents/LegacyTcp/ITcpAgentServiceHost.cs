/*
 * Operations an agent host exposes to commands: restart, platform and path queries, locking, and
 * committing a core update.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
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
}
