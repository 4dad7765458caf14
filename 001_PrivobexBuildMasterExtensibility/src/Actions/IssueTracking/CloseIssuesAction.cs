/*
 * Closes the issues of the current release in one of three stores. A connection implementing
 * IIssueCloser closes them in a single CloseAllIssues call. A legacy IUpdatingProvider reporting
 * CanCloseIssues closes every issue it returns, one by one, without filtering by status.
 * BuildMaster's own issue records are closed when they are flagged as BuildMaster issues and not
 * yet closed.
 */
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    [DisplayName("Close Issues")]
    [Description("Closes all open issues associated with the current release.")]
    [CustomEditor(typeof(CloseIssuesActionEditor))]
    [Tag("issue-tracking")]
    public sealed class CloseIssuesAction : IssueTrackingActionBase
    {
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(new RichDescription("Close Open Issues for Release"));
        }
        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext context)
        {
            var updater = connection as IIssueCloser;
            if (updater == null)
            {
                this.LogError("The application's issue tracker does not support closing issue.");
                return;
            }

            LogInformation("Closing all open issues for release {0}...", this.Context.ReleaseNumber);
            updater.CloseAllIssues(context);
            LogInformation("Done closing issues.");
        }
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider)
        {
            var updater = provider as IUpdatingProvider;
            if (updater == null || !updater.CanCloseIssues)
            {
                LogError("The provider does not support updating issues.");
                return;
            }

            this.LogInformation("Closing all open issues for release {0}...", this.Context.ReleaseNumber);

            // Providers that implement IContextFilterable receive the whole execution context. All
            // other providers are queried by release number alone.
            var issues = provider is IContextFilterable ? ((IContextFilterable)provider).GetIssues(new SimpleBuildMasterContext(this.Context)) : provider.GetIssues(this.Context.ReleaseNumber); //a context is needed, so filter by release only

            int count = 0;
            // No open-status check is made here, so the logged count includes every issue the
            // provider returned.
            foreach (var issue in issues)
            {
                this.LogDebug("Closing issue with ID {0}...", issue.IssueId);

                updater.CloseIssue(issue.IssueId);
                count++;
            }

            this.LogInformation("{0} open issues closed.", count);
        }
        protected override void ExecuteForBuildMaster()
        {
            // Materialized so the count can be checked and logged, and so the query completes
            // before any issue is closed.
            var issues = new DB.Context(false).Issues_GetIssues(this.Context.ApplicationId, this.Context.ReleaseNumber, null).Where(i => i.BuildMasterIssue_Indicator == YNIndicator.Yes && !i.Closed_Indicator).ToList();
            if (issues.Count > 0)
            {
                this.LogInformation("Closing BuildMaster issues...");
                foreach (var issue in issues)
                {
                    this.LogDebug("Closing issue #{0}...", issue.Issue_Id);
                    // The current build number is stored with each closed issue.
                    DB.Issues_CloseIssue(issue.Application_Id, issue.Issue_Id, this.Context.BuildNumber);
                }

                this.LogInformation("{0} BuildMaster issues closed.", issues.Count);
            }
        }
    }
}
