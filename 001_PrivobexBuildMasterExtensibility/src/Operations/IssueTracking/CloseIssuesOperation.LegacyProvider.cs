/*
 * Closes issues through a legacy issue tracking provider. The provider must support updating
 * issues and report that it can close them. The release's issues are then fetched, each is closed
 * by ID, and the number closed is logged.
 */
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    partial class CloseIssuesOperation
    {
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider, IOperationExecutionContext context)
        {
            var buildMasterContext = (IGenericBuildMasterContext)context;

            var updatingProvider = provider as IUpdatingProvider;
            if (updatingProvider == null || !updatingProvider.CanCloseIssues)
            {
                this.LogError("The provider does not support updating issues.");
                return;
            }

            this.LogInformation("Closing all open issues for release " + buildMasterContext.ReleaseNumber + "...");
            // Providers that filter by context receive the whole build context, while others are
            // queried by release number only. Every returned issue is closed, with no status check
            // here.
            var readyIssues = (provider is IContextFilterable) ? ((IContextFilterable)provider).GetIssues(buildMasterContext) : provider.GetIssues(buildMasterContext.ReleaseNumber);

            // The count is kept by hand because readyIssues is only enumerated.
            int counter = 0;
            foreach (IssueTrackerIssue issue in readyIssues)
            {
                this.LogDebug("Closing issue with ID " + issue.IssueId + "...");
                updatingProvider.CloseIssue(issue.IssueId);
                counter++;
            }

            this.LogInformation(string.Format("{0} open issues closed.", counter));
        }
    }
}
