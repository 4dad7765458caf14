// Plain stand-in of the host's issue tracking SDK (Privobex.BuildMaster.Extensibility.Providers.IssueTracking), and of
// an issue tracker: StoreIssueTracker keeps its issues as TableIssueTrackingProvider does and its release numbers as rows of the store's IssueTrackerReleases table
// (Release_Number, Status Open/Closed, Category_Ids).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    public partial interface IReleaseNumberCloser
    {
        void CloseReleaseNumber(string releaseNumber);
    }

    public partial interface IReleaseNumberCreator
    {
        void CreateReleaseNumber(string releaseNumber);
    }

    /// <summary>The store's issue tracker (its issues: TableIssueTrackingProvider), with release numbers.</summary>
    public sealed partial class StoreIssueTracker : TableIssueTrackingProvider, IReleaseNumberCloser, IReleaseNumberCreator
    {

        private static JObject Find(string releaseNumber) => DB.Table("IssueTrackerReleases").OfType<JObject>().FirstOrDefault(r => (string)r["Release_Number"] == releaseNumber);

        public void CreateReleaseNumber(string releaseNumber)
        {
            if (Find(releaseNumber) != null)
                throw new InvalidOperationException($"Release {releaseNumber} already exists in the issue tracker.");
            DB.Table("IssueTrackerReleases").Add(new JObject { ["Release_Number"] = releaseNumber, ["Status"] = "Open", ["Category_Ids"] = string.Join(",", this.CategoryIdFilter ?? new string[0]) });
        }

        public void CloseReleaseNumber(string releaseNumber)
        {
            var release = Find(releaseNumber) ?? throw new InvalidOperationException($"Release {releaseNumber} does not exist in the issue tracker.");
            release["Status"] = "Closed";
        }
    }
}
