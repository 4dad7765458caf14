/*
 * Posts the configured text to the issues of the current release, optionally only those whose
 * status matches a filter, by one of two routes. On the connection route, ExecuteForConnection
 * enumerates issues from the connection, filters them by status and calls AddComment on each
 * through the commenting interface. On the legacy provider route, ExecuteForLegacyProvider fetches
 * issues for the release and appends the text to each issue's description instead. Both routes
 * reject a context that is not a build context. Both log an error and stop without changes when
 * the tracker lacks the needed capability. Both log how many issues were touched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Privobex.Extensibility.IssueSources;
using Privobex.BuildMaster.Extensibility.Operations.IssueTracking;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    [DisplayName("Add Comment to Issues")]
    [Description("Writes a comment to all issues of the current release, optionally filtering by issue status.")]
    [ScriptNamespace("Issues", PreferUnqualified = true) ]
    [ScriptAlias("Add-Issue-Comment")]
    [Tag("issue-tracking")]
    [Example("\n# adds a comment containing the deployed version number to closed issues\nAdd-Issue-Comment(\n    Text: Deployed with BuildMaster, version: $ReleaseNumber.$BuildNumber,\n    Status: Closed\n);\n")]
    public sealed class AddIssueCommentOperation : IssueTrackingOperationBase
    {
        /// <summary>
        /// Required text written to each matching issue; edited as multiline text in the plan
        /// editor.
        /// </summary>
        [Required]
        [ScriptAlias("Text")]
        [DisplayName("Comment text")]
        [FieldEditMode(FieldEditMode.Multiline)]
        public string CommentText { get; set; }

        /// <summary>
        /// Optional; both InStatus and Status bind to this value in script. When it is unset,
        /// issues are not filtered by status, so every issue returned for the release is touched.
        /// </summary>
        [DisplayName("Status filter")]
        [ScriptAlias("InStatus")]
        [ScriptAlias("Status")]
        [PlaceholderText("All issues associated with current release")]
        public string StatusFilter { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // Uses raw configuration values, falling back to "all" when no status is set; for
            // example Status: Closed renders "Comment on Closed issues" followed by "with text"
            // and the comment.
            return new ExtendedRichDescription(
                new RichDescription("Comment on ", new Hilite(Util.CoalesceStr(config[nameof(StatusFilter)], "all")), " issues"),
                new RichDescription("with text ", new Hilite(config[nameof(CommentText)]))
            );
        }

        protected override void ExecuteForBuildMaster(IOperationExecutionContext context)
        {
        }

        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context)
        {
            // The release number used in the log message comes from this context, so any other
            // context type throws NotSupportedException before any issue is read.
            var buildMasterContext = context as IGenericBuildMasterContext;
            if (buildMasterContext == null)
                throw new NotSupportedException("Context must be IGenericBuildMasterContext");

            var commenter = connection as IIssueCommenter;
            // A connection that cannot comment produces a logged error and an early return, not an
            // exception.
            if (commenter == null)
            {
                this.LogError("The application issue tracker does not support adding issue comments.");
                return;
            }

            // Where only composes the query; the case-insensitive status test runs as the loop
            // enumerates, so a filter of "closed" matches status "Closed".
            var issues = connection.EnumerateIssues(connectionContext);
            if (!string.IsNullOrWhiteSpace(this.StatusFilter))
                issues = issues.Where(i => string.Equals(i.Status, this.StatusFilter, StringComparison.OrdinalIgnoreCase));

            this.LogInformation($"Adding comment \"{this.CommentText}\" to issues with {AH.CoalesceString(this.StatusFilter, "any")} status for release {buildMasterContext.ReleaseNumber}...");

            // If AddComment throws partway through, comments already added stay in place and the
            // final count message is not logged.
            int count = 0;
            foreach (var issue in issues)
            {
                this.LogDebug("Adding comment to issue " + issue.Id + "...");
                commenter.AddComment(connectionContext, issue.Id, this.CommentText);
                count++;
            }

            this.LogInformation($"Comment added to {count} issues.");
        }

        protected override void ExecuteForLegacyProvider(Extensibility.Providers.IssueTracking.IssueTrackingProviderBase provider, IOperationExecutionContext context)
        {
            // Same context requirement as the connection route, because the release number is
            // needed to query the provider.
            var buildMasterContext = context as IGenericBuildMasterContext;
            if (buildMasterContext == null)
                throw new NotSupportedException("Context must be IGenericBuildMasterContext");

            var updatingProvider = provider as Extensibility.Providers.IssueTracking.IUpdatingProvider;
            // Both conditions must hold: a provider that implements the updating interface but
            // reports CanAppendIssueDescriptions as false is treated as unsupported.
            if (updatingProvider == null || !updatingProvider.CanAppendIssueDescriptions)
            {
                this.LogError("The application issue tracker does not support updating issues.");
                return;
            }

            // Providers that can filter by the whole context receive it; all others are queried
            // only by release number.
            IEnumerable<Extensibility.Providers.IssueTracking.IssueTrackerIssue> issues = provider is Extensibility.Providers.IssueTracking.IContextFilterable
                ? ((Extensibility.Providers.IssueTracking.IContextFilterable)provider).GetIssues(buildMasterContext)
                : provider.GetIssues(buildMasterContext.ReleaseNumber);

            // This route skips filtering only for null or empty values, so a filter of only spaces
            // is compared literally here, while the connection route ignores it.
            if (!string.IsNullOrEmpty(this.StatusFilter))
                issues = issues.Where(i => string.Equals(i.IssueStatus, this.StatusFilter, StringComparison.OrdinalIgnoreCase));

            this.LogInformation("Appending description \"" + this.CommentText + "\" to issues with \"" + AH.CoalesceString(this.StatusFilter, "any") + "\" status for release " + buildMasterContext.ReleaseNumber + "...");

            int count = 0;
            foreach (var issue in issues)
            {
                this.LogDebug("Appending description to issue with ID " + issue.IssueId + "...");
                // On this route the text is appended to the issue's description rather than added
                // as a separate comment.
                updatingProvider.AppendIssueDescription(issue.IssueId, this.CommentText);
                count++;
            }

            this.LogInformation($"Description text appended to {count} issues.");
        }
    }
}
