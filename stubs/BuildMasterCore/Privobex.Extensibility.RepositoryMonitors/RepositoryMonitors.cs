// Plain stand-in of the host's SDK (Privobex.Extensibility.RepositoryMonitors): a monitor reports the current commit of
// each branch; the server starts what the monitor is attached to when a commit differs from the one it saw last.
using Privobex.Documentation;

namespace Privobex.Extensibility.RepositoryMonitors
{
    public abstract partial class RepositoryMonitor
    {
        public abstract Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context);
        public abstract RichDescription GetDescription();
    }

    /// <summary>What a monitor is checked in.</summary>
    public partial interface IRepositoryMonitorContext
    {
    }

    public abstract partial class RepositoryCommit
    {
        public abstract bool Equals(RepositoryCommit other);
        public abstract string GetFriendlyDescription();
    }
}
