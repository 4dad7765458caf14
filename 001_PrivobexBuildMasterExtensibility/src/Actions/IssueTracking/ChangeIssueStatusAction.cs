/*
 * Moves issues of the current release to NewStatus, optionally only those currently in FromStatus.
 * A connection implementing IIssueStatusUpdater does the whole change in a single
 * ChangeStatusForAllIssues call, receiving FromStatus exactly as stored, even when empty. A legacy
 * IUpdatingProvider that reports CanChangeIssueStatuses has its issues listed, filtered
 * case-insensitively and changed one at a time. The BuildMaster issue path does nothing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    [DisplayName("Change Issue Status")]
    [Description("Change the status on all issues associated with the current release.")]
    [CustomEditor(typeof(ChangeIssueStatusActionEditor))]
    [Tag("issue-tracking")]
    public sealed class ChangeIssueStatusAction : IssueTrackingActionBase
    {
        [Persistent]
        public string NewStatus { get; set; }
        [Persistent]
        public string FromStatus { get; set; }

        /// <summary>
        /// An empty FromStatus is shown as "All"; for example, "Change All Issues to Closed".
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Change ",
                    new Hilite(Util.CoalesceStr(this.FromStatus, "All")),
                    " Issues to ",
                    new Hilite(this.NewStatus)
                )
            );
        }

        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext context)
        {
            var updater = connection as IIssueStatusUpdater;
            if (updater == null)
            {
                this.LogError("The application's issue tracker does not support changing issue statuses.");
                return;
            }

            // FromStatus is logged as is, so an unset filter appears blank in this message.
            this.LogInformation("Changing issue status from {0} to {1}...", this.FromStatus, this.NewStatus);

            // Filtering by FromStatus here is left entirely to the connection.
            updater.ChangeStatusForAllIssues(context, this.FromStatus, this.NewStatus);

            this.LogInformation("Done changing issue statuses.");
        }
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider)
        {
            var updater = provider as IUpdatingProvider;
            if (updater == null || !updater.CanChangeIssueStatuses)
            {
                LogError("The provider does not support updating issues.");
                return;
            }

            // Providers that implement IContextFilterable receive the whole execution context. All
            // other providers are queried by release number alone.
            var issues = provider is IContextFilterable ? ((IContextFilterable)provider).GetIssues(new SimpleBuildMasterContext(this.Context)) : provider.GetIssues(this.Context.ReleaseNumber); //a context is needed, so filter by release only

            //filter issues by status if specified
            if (!String.IsNullOrEmpty(this.FromStatus))
                issues = issues.Where(i => String.Equals(i.IssueStatus, this.FromStatus, StringComparison.OrdinalIgnoreCase));

            this.LogInformation("Changing issues' status from \"{0}\" to \"{1}\" for release {2}...", Util.CoalesceStr(this.FromStatus, "any"), this.NewStatus, this.Context.ReleaseNumber);

            int count = 0;
            // Each issue is changed separately, and count records how many changes were made. An
            // exception stops the loop, and issues already changed keep their new status.
            foreach (var issue in issues)
            {
                this.LogDebug("Updating status of issue with ID {0}...", issue.IssueId);

                updater.ChangeIssueStatus(issue.IssueId, this.NewStatus);
                count++;
            }

            this.LogInformation("{0} issue statuses changed.", count);
        }
        protected override void ExecuteForBuildMaster()
        {
        }
    }
}
