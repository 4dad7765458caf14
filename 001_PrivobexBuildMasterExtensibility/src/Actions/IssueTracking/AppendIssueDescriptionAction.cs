/*
 * Adds the TextToAppend comment to the issues of the current release. When StatusFilter is set,
 * only issues whose status matches it case-insensitively are included. The work is done in two
 * places: one for issue tracker connections that implement IIssueCommenter, and one for legacy
 * providers that implement IUpdatingProvider and report CanAppendIssueDescriptions. Each path logs
 * an error and stops when the capability is missing. The BuildMaster issue path does nothing.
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
    [DisplayName("Add Comment to Issue")]
    [Description("Writes a comment to all issues of the current release that have a specific status.")]
    [CustomEditor(typeof(AppendIssueDescriptionActionEditor))]
    [Tag("issue-tracking")]
    public sealed class AppendIssueDescriptionAction : IssueTrackingActionBase
    {
        [Persistent]
        public string TextToAppend { get; set; }
        [Persistent]
        public string StatusFilter { get; set; }

        /// <summary>
        /// An empty filter is shown as "all"; for example, "Comment on all Issues with text
        /// Deployed".
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Comment on ",
                    new Hilite(Util.CoalesceStr(this.StatusFilter, "all")),
                    " Issues"
                ),
                new RichDescription(
                    "with text ",
                    new Hilite(this.TextToAppend)
                )
            );

        }

        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext context)
        {
            var updater = connection as IIssueCommenter;
            if (updater == null)
            {
                this.LogError("The application issue tracker does not support adding issue comments.");
                return;
            }

            // Until the foreach below, the issues are only a query; the status filter is composed
            // onto it lazily.
            var issues = connection.EnumerateIssues(context);

            //filter issues by status if required.
            if (!string.IsNullOrWhiteSpace(this.StatusFilter))
                issues = issues.Where(i => string.Equals(i.Status, this.StatusFilter, StringComparison.OrdinalIgnoreCase));

            LogInformation("Adding comment \"{0}\" to issues with {1} status for release {2}...", this.TextToAppend, Util.CoalesceStr(this.StatusFilter, "any"), this.Context.ReleaseNumber);

            int count = 0;
            // Comments are added one issue at a time, and count is the number of AddComment calls
            // made. An exception from any call ends the loop, leaving earlier issues already
            // commented.
            foreach (var issue in issues)
            {
                this.LogDebug("Adding comment to issue {0}...", issue.Id);

                updater.AddComment(context, issue.Id, this.TextToAppend);
                count++;
            }
            
            this.LogInformation("Comment added to {0} issues.", count);
        }
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider)
        {
            var updater = provider as IUpdatingProvider;
            if (updater == null || !updater.CanAppendIssueDescriptions)
            {
                this.LogError("The application issue tracker does not support updating issues.");
                return;
            }

            // Providers that implement IContextFilterable receive the whole execution context. All
            // other providers are queried by release number alone.
            var issues = provider is IContextFilterable ? ((IContextFilterable)provider).GetIssues(new SimpleBuildMasterContext(this.Context)) : provider.GetIssues(this.Context.ReleaseNumber); //a context is needed, so filter by release only

            //filter issues by status if specified
            if (!String.IsNullOrEmpty(this.StatusFilter))
                issues = issues.Where(i => String.Equals(i.IssueStatus, this.StatusFilter, StringComparison.OrdinalIgnoreCase));

            this.LogInformation("Appending description \"{0}\" to issues with \"{1}\" status for release {2}...", this.TextToAppend, Util.CoalesceStr(this.StatusFilter, "any"), this.Context.ReleaseNumber);

            int count = 0;
            foreach (var issue in issues)
            {
                this.LogDebug("Appending description to issue with ID {0}...", issue.IssueId);

                updater.AppendIssueDescription(issue.IssueId, this.TextToAppend);
                count++;
            }

            this.LogInformation("Description text appended to {0} issues.", count);
        }
        /// <summary>
        /// No comment is written to BuildMaster's own issues.
        /// </summary>
        protected override void ExecuteForBuildMaster()
        {
        }
    }
}
