// Plain stand-in of an issue tracker (an outside server): its issues are rows of the store's TrackerIssues table
// (Issue_Id, Release_Number, Category_Id, Status, Description_Text, Comments), as a legacy provider sees them.
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    [DisplayName("Issue table")]
    public partial class TableIssueTrackingProvider : IssueTrackingProviderBase, IUpdatingProvider, ICategoryFilterable
    {
        [Persistent]
        public bool CanAppendIssueDescriptions { get; set; } = true;
        [Persistent]
        public bool CanCloseIssues { get; set; } = true;
        public string[] CategoryIdFilter { get; set; }

        public override IEnumerable<IssueTrackerIssue> GetIssues(string releaseNumber) => Rows(releaseNumber)
            .Where(r => this.CategoryIdFilter == null || this.CategoryIdFilter.Contains((string)r["Category_Id"]))
            .Select(r => new IssueTrackerIssue((string)r["Issue_Id"], (string)r["Status"]));

        public void AppendIssueDescription(string issueId, string textToAppend)
        {
            var issue = Row(issueId);
            issue["Description_Text"] = (string)issue["Description_Text"] + textToAppend;
        }

        public void CloseIssue(string issueId) => Row(issueId)["Status"] = "Closed";

        /// <summary>The issues of a release (all of them for null).</summary>
        public static IEnumerable<JToken> Rows(string releaseNumber) =>
            DB.Table("TrackerIssues").Where(r => releaseNumber == null || string.Equals((string)r["Release_Number"], releaseNumber, StringComparison.OrdinalIgnoreCase));

        public static JToken Row(string issueId) => Rows(null).FirstOrDefault(r => (string)r["Issue_Id"] == issueId) ?? throw new ArgumentException($"Issue {issueId} was not found.");
    }
}
