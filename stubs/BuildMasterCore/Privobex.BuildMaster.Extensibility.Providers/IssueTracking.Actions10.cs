// Plain stand-in of the host's issue tracking SDK (issue statuses changed by a legacy provider or a connection), and of
// the store's issue tracker: an issue's status is the Status of its TrackerIssues row.
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    public partial interface IUpdatingProvider
    {
        bool CanChangeIssueStatuses { get; }
        void ChangeIssueStatus(string issueId, string newStatus);
    }

    public partial class TableIssueTrackingProvider
    {
        [Serialization.Persistent]
        public bool CanChangeIssueStatuses { get; set; } = true;

        public void ChangeIssueStatus(string issueId, string newStatus) => Row(issueId)["Status"] = newStatus;
    }
}

namespace Privobex.BuildMaster.Extensibility.IssueTrackerConnections
{
    public partial interface IIssueStatusUpdater
    {
        /// <summary>Moves the context's issues in <paramref name="fromStatus"/> (all of them when it is empty) to <paramref name="toStatus"/>.</summary>
        void ChangeStatusForAllIssues(IssueTrackerConnectionContext context, string fromStatus, string toStatus);
    }

    public partial class TableIssueTrackerConnection : IIssueStatusUpdater
    {
        public void ChangeStatusForAllIssues(IssueTrackerConnectionContext context, string fromStatus, string toStatus)
        {
            foreach (var issue in Rows(context).Where(r => string.IsNullOrEmpty(fromStatus) || string.Equals((string)r["Status"], fromStatus, StringComparison.OrdinalIgnoreCase)).ToList())
                issue["Status"] = toStatus;
        }
    }
}
