// Plain stand-in of the host's agent SDK (Privobex.BuildMaster.Extensibility.Agents): the times of a local process and
// a wait with no limit, as the SOAP agent's commands read them. Not the real server.
namespace Privobex.BuildMaster.Extensibility.Agents
{
    public abstract partial class LocalProcessBase<TData>
    {
        /// <summary>UTC, once the process has started.</summary>
        public DateTime? StartTime => this.process.StartTime.ToUniversalTime();
        /// <summary>UTC, once the process has exited.</summary>
        public DateTime? ExitTime => this.process.HasExited ? this.process.ExitTime.ToUniversalTime() : null;

        public void WaitForExit() => this.WaitForExit(null);
    }
}
