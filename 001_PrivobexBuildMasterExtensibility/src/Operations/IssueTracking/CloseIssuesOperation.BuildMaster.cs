/*
 * Closes the built-in issues of the current release. It loads the release's issues from the
 * database, keeps only those flagged as built-in and not yet closed, and closes each one against
 * the current build number. It logs the start, each issue, and a final count; when nothing is open
 * it logs nothing.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;
using System.Linq;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    partial class CloseIssuesOperation
    {
        protected override void ExecuteForBuildMaster(IOperationExecutionContext context)
        {
            var buildMasterContext = context as IGenericBuildMasterContext;
            // The base ExecuteAsync already makes this check before calling here.
            if (buildMasterContext == null)
                throw new System.NotSupportedException("An instance of IGenericBuildMasterContext is required for this operation");

            // ToList materializes the query so that Count and the loop share one result.
            var openIssues = new DB.Context(false).Issues_GetIssues(buildMasterContext.ApplicationId, buildMasterContext.ReleaseNumber, null).Where(i => i.BuildMasterIssue_Indicator && !i.Closed_Indicator).ToList();
            if (openIssues.Count > 0)
            {
                this.LogInformation("Closing BuildMaster issues...");
                foreach (var issue in openIssues)
                {
                    this.LogDebug(string.Format("Closing issue #{0}...", issue.Issue_Id));
                    DB.Issues_CloseIssue(issue.Application_Id, issue.Issue_Id, buildMasterContext.BuildNumber);
                }

                this.LogInformation(string.Format("{0} BuildMaster issues closed.", openIssues.Count));
            }
        }
    }
}
