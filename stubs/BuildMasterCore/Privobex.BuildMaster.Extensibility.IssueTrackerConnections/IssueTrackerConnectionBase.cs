// Plain stand-in of the host's SDK: issue tracker connections (Privobex.BuildMaster.Extensibility.IssueTrackerConnections),
// the newer form of issue-tracking providers.
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;

namespace Privobex.BuildMaster.Extensibility.IssueTrackerConnections
{
    /// <summary>A connection to an issue tracker; it is configured on the server as an issue-tracking provider is.</summary>
    public abstract partial class IssueTrackerConnectionBase : IssueTrackingProviderBase
    {
        /// <summary>The issues of the context's release.</summary>
        public abstract IEnumerable<IIssueTrackerIssue> EnumerateIssues(IssueTrackerConnectionContext context);
    }

    public partial interface IIssueTrackerIssue
    {
        string Id { get; }
        string Status { get; }
    }

    /// <summary>What the connection works for: the application, release and build, and the application's filter.</summary>
    public sealed partial class IssueTrackerConnectionContext
    {
        public IssueTrackerConnectionContext(IGenericBuildMasterContext context, IssueTrackerApplicationConfigurationBase applicationConfiguration)
        {
            this.ApplicationId = context.ApplicationId;
            this.ReleaseNumber = context.ReleaseNumber;
            this.BuildNumber = context.BuildNumber;
            this.Configuration = applicationConfiguration;
        }

        public string BuildNumber { get; }
        public IssueTrackerApplicationConfigurationBase ApplicationConfiguration => this.Configuration;
    }

    public partial interface IIssueCommenter
    {
        void AddComment(IssueTrackerConnectionContext context, string issueId, string commentText);
    }

    public partial interface IIssueCloser
    {
        void CloseAllIssues(IssueTrackerConnectionContext context);
    }
}
