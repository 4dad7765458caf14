/*
 * Declares the Close Issues operation, callable in scripts as Close-Issues in the Issues
 * namespace, and gives it a fixed description. The actual closing is done by the partial parts for
 * connections, legacy providers and built-in issues, which the base class chooses between.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    [DisplayName("Close Issues")]
    [Description("Closes all open issues associated with the current release.")]
    [Tag("issue-tracking")]
    [ScriptNamespace("Issues", PreferUnqualified = true)]
    [ScriptAlias("Close-Issues")]
    [Example(@"
# close all open issues in the current release
Close-Issues();
")]    
    public sealed partial class CloseIssuesOperation : IssueTrackingOperationBase
    {
        /// <summary>
        /// The description is the same for every configuration.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(new RichDescription("Close open issues for release"));
        }
    }
}
