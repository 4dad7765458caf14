// Plain stand-in of the host's server events (Privobex.BuildMaster.Events): the kinds of event the server raises, each
// with the details (name and type) that an occurrence carries.
namespace Privobex.BuildMaster.Events
{
    public partial class EventType
    {
        public EventType(string eventCode, string eventDescription, bool workflow, params (string Name, Type Type)[] details)
        {
            this.EventCode = eventCode;
            this.EventDescription = eventDescription;
            this.Workflow = workflow;
            this.Details = details;
        }

        public string EventCode { get; }
        public string EventDescription { get; }
        /// <summary>Whether the event belongs to a build's workflow (it may be chosen in a pipeline's settings).</summary>
        public bool Workflow { get; }
        public IReadOnlyList<(string Name, Type Type)> Details { get; }
        /// <summary>The keys of the details, for <c>NotificationContext.GetDetail</c>.</summary>
        public EventDetailKeys EventDetails { get; } = new EventDetailKeys();
    }

    public sealed partial class EventDetailKeys
    {
        public string Application_Id => nameof(Application_Id);
        public string Release_Number => nameof(Release_Number);
        public string Release_Revision => nameof(Release_Revision);
        public string Build_Number => nameof(Build_Number);
        public string Environment_Id => nameof(Environment_Id);
        public string Stage_Id => nameof(Stage_Id);
        public string Approval_Id => nameof(Approval_Id);
        public string Execution_Id => nameof(Execution_Id);
        public string Server_Id => nameof(Server_Id);
    }

    public static partial class EventTypes
    {
        private static readonly (string, Type) App = ("Application_Id", typeof(int)), Release = ("Release_Number", typeof(string)), Build = ("Build_Number", typeof(string));

        public static readonly EventType Build_Approval_Added = new("BuildApprovalAdded", "Build approval added", true, ("Approval_Id", typeof(int)));
        public static readonly EventType Build_Promotion_Completed = new("BuildPromotionCompleted", "Build promotion completed", true, App, Release, Build, ("Environment_Id", typeof(int)));
        public static readonly EventType Build_Rejected = new("BuildRejected", "Build rejected", true, App, Release, Build);
        public static readonly EventType Execution_Canceled = new("ExecutionCanceled", "Execution canceled", true, ("Execution_Id", typeof(int)));
        public static readonly EventType Execution_Complete = new("ExecutionComplete", "Execution completed", true, ("Execution_Id", typeof(int)));
        public static readonly EventType Release_Created = new("ReleaseCreated", "Release created", false, App, Release);
        public static readonly EventType Release_Modified = new("ReleaseModified", "Release modified", false, App, Release);
        public static readonly EventType Release_Deployed = new("ReleaseDeployed", "Release deployed", false, App, Release, ("Release_Revision", typeof(int)), ("Stage_Id", typeof(int)));
        public static readonly EventType Server_Error = new("ServerError", "Server error", false, ("Server_Id", typeof(int)));
        public static readonly EventType Deployment_Plan_Modified = new("DeploymentPlanModified", "Deployment plan modified", false, ("Plan_Id", typeof(int)));

        public static EventType[] ToArray() => new[] { Build_Approval_Added, Build_Promotion_Completed, Build_Rejected, Execution_Canceled, Execution_Complete, Release_Created, Release_Modified, Release_Deployed, Server_Error, Deployment_Plan_Modified };

        public static EventType FromCode(string code) => ToArray().FirstOrDefault(e => string.Equals(e.EventCode, code, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown event code: " + code);
    }
}

namespace Privobex.BuildMaster.Events.Internal { internal static class NotifiersNamespaceMarker { } }
