/*
 * Adapts a monitor model and a log sink to the resource monitor context interfaces. It passes log
 * messages to the sink and reads the resource and application ID from the model.
 */
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors;

public sealed class BuildMasterResourceMonitorContext(ILogSink log, ResourceMonitorModel model) : IResourceMonitorContext
{
    public ResourceMonitorModel Model { get; } = model;

    SecureResource IResourceMonitorContext.Resource => this.Model.Resource;
    /// <summary>
    /// No environment is supplied, so credential resolution always sees a null environment ID.
    /// </summary>
    int? ICredentialResolutionContext.EnvironmentId => null;
    int? IResourceResolutionContext.ApplicationId => this.Model.ResourceInfo?.Application_Id;

    void ILogSink.Log(IMessage message) => log.Log(message);
}
