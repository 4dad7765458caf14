// Plain stand-in of an issue tracker (an outside server) reached through a connection: the issues of the store's
// TrackerIssues table (see TableIssueTrackingProvider), filtered by the application's TableIssueFilter.
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.IssueTrackerConnections
{
    [DisplayName("Issue table connection")]
    public partial class TableIssueTrackerConnection : IssueTrackerConnectionBase, IIssueCommenter, IIssueCloser
    {
        public override IEnumerable<IIssueTrackerIssue> EnumerateIssues(IssueTrackerConnectionContext context) => Rows(context).Select(r => new Issue((string)r["Issue_Id"], (string)r["Status"]));

        public override IEnumerable<IssueTrackerIssue> GetIssues(string releaseNumber) =>
            TableIssueTrackingProvider.Rows(releaseNumber).Select(r => new IssueTrackerIssue((string)r["Issue_Id"], (string)r["Status"]));

        public void AddComment(IssueTrackerConnectionContext context, string issueId, string commentText)
        {
            var issue = TableIssueTrackingProvider.Row(issueId);
            ((JArray)(issue["Comments"] ??= new JArray())).Add(commentText);
        }

        /// <summary>Closes the issues of the context that are not closed yet.</summary>
        public void CloseAllIssues(IssueTrackerConnectionContext context)
        {
            foreach (var issue in Rows(context).Where(r => (string)r["Status"] != "Closed").ToList())
                issue["Status"] = "Closed";
        }

        private static IEnumerable<JToken> Rows(IssueTrackerConnectionContext context) => TableIssueTrackingProvider.Rows(context.ReleaseNumber)
            .Where(r => (context.ApplicationConfiguration as TableIssueFilter)?.CategoryId is not string category || (string)r["Category_Id"] == category);

        private sealed class Issue : IIssueTrackerIssue
        {
            public Issue(string id, string status)
            {
                this.Id = id;
                this.Status = status;
            }

            public string Id { get; }
            public string Status { get; }
        }
    }

    /// <summary>The issues an application takes from the table: one category.</summary>
    public partial class TableIssueFilter : IssueTrackerApplicationConfigurationBase
    {
        [Persistent]
        public string CategoryId { get; set; }
    }
}
