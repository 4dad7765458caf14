// Plain stand-in of the host's issue tracker SDK (Privobex.BuildMaster.Extensibility.IssueTrackerConnections,
// ...Providers.IssueTracking): what a tracker that manages releases itself gets.
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;

namespace Privobex.BuildMaster.Extensibility.IssueTrackerConnections
{
    /// <summary>An application's settings for its issue tracker (persisted object XML).</summary>
    public abstract partial class IssueTrackerApplicationConfigurationBase
    {
    }

    public sealed partial class IssueTrackerConnectionContext
    {
        public IssueTrackerConnectionContext(int? applicationGroupId, int applicationId, string releaseNumber, IssueTrackerApplicationConfigurationBase configuration)
        {
            this.ApplicationGroupId = applicationGroupId;
            this.ApplicationId = applicationId;
            this.ReleaseNumber = releaseNumber;
            this.Configuration = configuration;
        }

        public int? ApplicationGroupId { get; }
        public int? ApplicationId { get; }
        public string ReleaseNumber { get; }
        public IssueTrackerApplicationConfigurationBase Configuration { get; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    /// <summary>A tracker that creates and deploys releases from the application's settings.</summary>
    public partial interface IReleaseManager
    {
        void CreateRelease(IssueTrackerConnectionContext context);
        void DeployRelease(IssueTrackerConnectionContext context);
    }
}
