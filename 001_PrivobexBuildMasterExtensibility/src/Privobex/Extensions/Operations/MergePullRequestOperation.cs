/*
 * Defines the Git::Merge-PullRequest script operation, which merges a pull request through the
 * repository connection named by ResourceName. ExecuteAsync resolves that secure resource and
 * requires a GitServiceRepository. It lays this operation's identity settings over the connection
 * and then passes the request id, head commit, message, merge method and cancellation token to the
 * repository's merge call. GetDescription builds the display text from raw configuration values,
 * not from the evaluated properties.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.Extensions.Operations
{
    /// <summary>
    /// Operation that merges a pull request.
    /// </summary>
    [DisplayName("Merge Git Pull Request")]
    [Description("Merges a pull/merge request in a git repository.")]
    [ScriptAlias("Merge-PullRequest")]
    [ScriptNamespace("Git", PreferUnqualified = false)]
    [Tag("Git")]
    public sealed class MergePullRequestOperation : GitServiceOperation
    {
        /// <summary>
        /// Gets or sets the pull request id.
        /// </summary>
        [DisplayName("Request Id")]
        [ScriptAlias("Id")]
        [DefaultValue("$PullRequestId")]
        public string PullId { get; set; }

        /// <summary>
        /// Gets or sets the type of merge to perform.
        /// </summary>
        [Category("Merge commit")]
        [DisplayName("Merge method")]
        [ScriptAlias("Method")]
        [DefaultValue("merge")]
        [SuggestableValue(
            "merge",
            "rebase",
            "squash"
        )]
        public string Method { get; set; }

        /// <summary>
        /// Gets or sets the custom commit message.
        /// </summary>
        [Category("Merge commit")]
        [DisplayName("Commit message")]
        [ScriptAlias("Message")]
        [PlaceholderText("Auto generated")]
        public string CommitMessage { get; set; }

        /// <summary>
        /// Gets or sets the commit hash to merge.
        /// </summary>
        [Category("Advanced")]
        [DisplayName("Head commit")]
        [ScriptAlias("Head")]
        [DefaultValue("$Commit")]
        [Description("Pull request must match to allow merge")]
        public string HeadCommit { get; set; }

        /// <summary>
        /// Execute operation.
        /// </summary>
        /// <param name="context">Context.</param>
        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            // The resource must exist and be a GitServiceRepository, because the merge is called
            // on that type; otherwise the execution fails with this message.
            if (!context.TryGetSecureResource(SecureResourceType.GitRepository, this.ResourceName, out var resource) || resource is not GitServiceRepository serviceRepo)
                throw new ExecutionFailureException("Missing or invalid git repository connection.");

            this.LogInformation($"Merging {this.PullId} in {this.ResourceName}...");

            // WithIdentity writes this operation's UserName, Password, NamespaceName and
            // RepositoryName into the same serviceRepo object it returns. Method is passed through
            // as written and is not checked against the suggested values.
            await this.WithIdentity(serviceRepo).MergePullRequestAsync(context, this.PullId, this.HeadCommit, this.CommitMessage, this.Method, context.CancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets operation's description.
        /// </summary>
        /// <param name="config">Configuration.</param>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // A Method of "merge" is shown as "merge commit"; any other value is shown as written,
            // so "squash" gives "with squash".
            return new ExtendedRichDescription(
                new RichDescription("Merge Pull Request ", new Hilite(AH.NullIf((string)config[nameof(this.PullId)], "$PullRequestId"))),
                new RichDescription("with ", (string)config[nameof(this.Method)] == "merge" ? "merge commit" : (string)config[nameof(this.Method)])
            );
        }
    }
}
