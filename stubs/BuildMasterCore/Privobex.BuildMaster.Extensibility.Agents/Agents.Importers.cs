// Plain stand-in of the host's agent SDK (Privobex.BuildMaster.Extensibility.Agents): not the real server.
namespace Privobex.BuildMaster.Extensibility.Agents
{
    public abstract partial class BuildMasterAgent
    {
        /// <summary>The service, or null when this agent does not offer it.</summary>
        public TService TryGetService<TService>() where TService : class => this.GetService<TService>();
    }
}
