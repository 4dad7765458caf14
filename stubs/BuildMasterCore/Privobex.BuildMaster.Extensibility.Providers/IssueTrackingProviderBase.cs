// Plain stand-in of the host's SDK: legacy issue-tracking providers (Privobex.BuildMaster.Extensibility.Providers.IssueTracking).
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    /// <summary>An issue tracker configured on the server; its messages come back through LogReceived.</summary>
    public abstract partial class IssueTrackingProviderBase : IDisposable
    {
        public event EventHandler<LogReceivedEventArgs> LogReceived;

        /// <summary>The issues of a release.</summary>
        public abstract IEnumerable<IssueTrackerIssue> GetIssues(string releaseNumber);

        protected void Log(MessageLevel level, string message) => this.LogReceived?.Invoke(this, new LogReceivedEventArgs(level, message));

        public virtual void Dispose()
        {
        }
    }

    public partial class IssueTrackerIssue
    {
        public IssueTrackerIssue(string issueId, string issueStatus)
        {
            this.IssueId = issueId;
            this.IssueStatus = issueStatus;
        }

        public string IssueId { get; }
        public string IssueStatus { get; }
    }

    /// <summary>A provider that can change issues.</summary>
    public partial interface IUpdatingProvider
    {
        bool CanAppendIssueDescriptions { get; }
        bool CanCloseIssues { get; }
        void AppendIssueDescription(string issueId, string textToAppend);
        void CloseIssue(string issueId);
    }

    /// <summary>A provider that selects the issues of a context (application, release, build) itself.</summary>
    public partial interface IContextFilterable
    {
        IEnumerable<IssueTrackerIssue> GetIssues(IGenericBuildMasterContext context);
    }

    /// <summary>A provider whose issues are limited to the application's categories.</summary>
    public partial interface ICategoryFilterable
    {
        string[] CategoryIdFilter { get; set; }
    }
}
