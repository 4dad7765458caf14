/*
 * Extends the SOAP agent service with host controls: restart, path and platform queries, locking,
 * and committing core updates.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    public interface ISoapAgentWebServiceHost : ISoapAgentWebService
    {
        void Restart();
        string GetBinPath();
        string GetBaseWorkingDirectory();
        string GetPlatform();
        bool IsLocked();
        void Lock();
        void Unlock();
        void CommitCoreUpdate();
    }
}
