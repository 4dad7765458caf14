/*
 * Lists the same two cases as PurgeEvent, as trigger types for purging artifacts.
 */
using Privobex.BuildMaster.Extensibility.EventListeners.Artifacts;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.Artifacts
{
    public enum PurgeArtifactTriggerType
    {
        ReleaseDeployed,
        BuildRejected
    }
}
