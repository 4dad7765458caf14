/*
 * Closes issues through an issue tracker connection. If the connection implements IIssueCloser, it
 * is asked to close all issues for the connection context; otherwise an error is logged and the
 * method returns without throwing.
 */
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    partial class CloseIssuesOperation
    {
        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context)
        {
            var closer = connection as IIssueCloser;
            if (closer == null)
            {
                this.LogError("The application's issue tracker does not support closing issues.");
                return;
            }

            // This cast holds because the base class checks the context type before dispatching
            // here.
            this.LogInformation("Closing all open issues for release " + ((IGenericBuildMasterContext)context).ReleaseNumber + "...");
            closer.CloseAllIssues(connectionContext);
            this.LogInformation("Done closing issues.");
        }
    }
}
