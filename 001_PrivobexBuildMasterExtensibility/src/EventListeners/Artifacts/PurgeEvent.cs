/*
 * Names two purge events: a deployed release and a rejected build.
 */
namespace Privobex.BuildMaster.Extensibility.EventListeners.Artifacts
{
    public enum PurgeEvent
    {
        ReleaseDeployed,
        BuildRejected
    }
}
