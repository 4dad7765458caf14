// Plain stand-in of the host's SDK (Privobex.Extensibility.ResourceMonitors): not the real server. The server checks a
// monitor on its resource now and then, and acts on each scope whose state differs from the last check's.
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensibility.ResourceMonitors
{
    /// <summary>What a monitor is checked in: its resource, the scope credentials resolve in, and the check's log.</summary>
    public partial interface IResourceMonitorContext : ILogSink, ICredentialResolutionContext
    {
        SecureResource Resource { get; }
    }

    /// <summary>A monitor of a resource; its own log goes to the sink the server sets.</summary>
    public abstract partial class ResourceMonitor : ILogSink
    {
        public ILogSink Sink { get; set; }
        void ILogSink.Log(IMessage message) => this.Sink?.Log(message);

        /// <summary>The current state of each scope of the resource, by scope.</summary>
        public abstract Task<IReadOnlyDictionary<string, ResourceMonitorState>> GetCurrentStatesAsync(IResourceMonitorContext context, CancellationToken cancellationToken);
        public abstract RichDescription GetDescription();
    }

    public abstract partial class ResourceMonitor<TState, TResource> : ResourceMonitor where TState : ResourceMonitorState where TResource : SecureResource
    {
    }

    /// <summary>The state of one scope; the server compares it with the last check's by Equals.</summary>
    public abstract partial class ResourceMonitorState
    {
        public abstract bool Equals(ResourceMonitorState other);
        public abstract RichDescription GetDescription();
    }
}
