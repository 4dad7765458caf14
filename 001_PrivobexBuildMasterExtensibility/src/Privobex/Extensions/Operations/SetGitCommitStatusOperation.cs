using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.Extensions.Operations
{
    /// <summary>
    /// Operation to set a commit status on a Git server
    /// </summary>
    [DisplayName("Set Git Commit Status")]
    [Description("Sets a status message on Git server for a commit.")]
    [ScriptAlias("Set-CommitStatus")]
    [ScriptNamespace("Git", PreferUnqualified = false)]
    [Tag("Git")]
    [DefaultProperty(nameof(Status))]
    public sealed class SetGitCommitStatusOperation : GitServiceOperation
    {
        /// <summary>
        /// Gets or sets the commit.
        /// </summary>
        [DisplayName("Commit")]
        [ScriptAlias("Commit")]
        [ScriptAlias("CommitHash", Obsolete = true)]
        [DefaultValue("$Commit")]
        public string Commit { get; set; }

        /// <summary>
        /// Gets or sets the status to set.
        /// </summary>
        [ScriptAlias("Status")]
        [PlaceholderText("Automatically determine status")]
        [SuggestableValue("auto", "error", "failure", "pending", "success")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the additional context.
        /// </summary>
        [Category("Descriptions")]
        [DisplayName("Additional context")]
        [Description("Appears in the commit status dialog on GitHub after \"ci/buildmaster\". Used to differentiate between multiple BuildMaster statuses on the same commit. In most cases, it is safe to leave this blank.")]
        [ScriptAlias("AdditionalContext")]
        public string AdditionalContext { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [Category("Descriptions")]
        [ScriptAlias("Description")]
        [Description("Used for all statuses except 'auto'")]
        [DefaultValue("#$ExecutionId in progress...")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the description to use for the normal status state.
        /// </summary>
        [Category("Descriptions")]
        [DisplayName("Complete (success)")]
        [ScriptAlias("NormalDescription")]
        [DefaultValue("#$ExecutionId completed.")]
        public string NormalDescription { get; set; }

        /// <summary>
        /// Gets or sets the description to use for the warning status state.
        /// </summary>
        [Category("Descriptions")]
        [DisplayName("Complete (warning)")]
        [ScriptAlias("WarningDescription")]
        [DefaultValue("#$ExecutionId completed with warnings.")]
        public string WarningDescription { get; set; }

        /// <summary>
        /// Gets or sets the description to use for the error status state.
        /// </summary>
        [Category("Descriptions")]
        [DisplayName("Complete (error)")]
        [ScriptAlias("ErrorDescription")]
        [DefaultValue("#$ExecutionId failed!")]
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Execute this Operation
        /// </summary>
        /// <param name="context">Operation Context</param>
        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Only a GitServiceRepository can post commit statuses, so any other or missing
            // connection stops the operation.
            if (!context.TryGetSecureResource(SecureResourceType.GitRepository, this.ResourceName, out var resource) || resource is not GitServiceRepository serviceRepo)
                throw new ExecutionFailureException("Missing or invalid git repository connection.");

            string status;
            string description;

            // A blank, whitespace or "auto" Status means automatic: the status is derived from how the
            // execution has gone so far, not from the Status property.
            if (string.IsNullOrWhiteSpace(this.Status) || string.Equals(this.Status.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
            {
                (status, description) = context.ExecutionStatus switch
                {
                    ExecutionStatus.Normal => ("success", this.NormalDescription),
                    ExecutionStatus.Warning => ("success", this.WarningDescription),
                    _ => ("error", this.ErrorDescription)
                };
            }
            else
            {
                // An explicit status is passed through as written; only a blank or "auto"
                // value triggers the derived branch.
                status = this.Status;
                // Description is used for every explicit status; the Normal, Warning and Error
                // descriptions apply only in automatic mode.
                description = this.Description;
            }

            this.LogInformation($"Setting status of {this.Commit} to {status} on {this.ResourceName}...");

            // AdditionalContext goes to the service so several statuses on one commit can be told
            // apart; null leaves a single default context.
            await this.WithIdentity(serviceRepo).SetCommitStatusAsync(context, this.Commit, status, description, this.AdditionalContext, context.CancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the description shown in PerformOperation actions and Pipelines.
        /// </summary>
        /// <param name="config">Operation configuration.</param>
        /// <returns>Operation description.</returns>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // A blank Status shows as empty highlighted text rather than as "auto".
            return new ExtendedRichDescription(
                new RichDescription("Set Commit Status on ", new Hilite((string)config[nameof(this.Commit)]), " to ", new Hilite((string)config[nameof(this.Status)]))
            );
        }
    }
}
