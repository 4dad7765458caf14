// Plain stand-in of the host's server events (Privobex.BuildMaster.Events) as event listeners get them: an occurrence
// with its kind and details; the classes below have the details as properties (the name without underscores).
namespace Privobex.BuildMaster.Events
{
    public partial class BuildMasterEvent
    {
        public EventType EventType { get; set; }
        public IReadOnlyDictionary<string, object> Details { get; set; }

        public static IEnumerable<EventType> GetBuildMasterEvents() => EventTypes.ToArray();
        /// <summary>The events that may be chosen in a pipeline's settings.</summary>
        public static IEnumerable<EventType> GetWorkflowOnlyBuildMasterEvents() => EventTypes.ToArray().Where(e => e.Workflow);

        /// <summary>The occurrence as the class of its event code (else as this class), its properties set from the details.</summary>
        public static BuildMasterEvent Create(EventType eventType, IReadOnlyDictionary<string, object> details)
        {
            var type = typeof(BuildMasterEvent).Assembly.GetTypes()
                .FirstOrDefault(t => t.IsSubclassOf(typeof(BuildMasterEvent)) && (string)t.GetField("EventCode")?.GetValue(null) == eventType.EventCode) ?? typeof(BuildMasterEvent);
            var occurrence = (BuildMasterEvent)Activator.CreateInstance(type);
            occurrence.EventType = eventType;
            occurrence.Details = details;
            foreach (var detail in details)
                type.GetProperty(detail.Key.Replace("_", string.Empty))?.SetValue(occurrence, detail.Value);
            return occurrence;
        }
    }

    public sealed partial class BuildPromotionCompletedEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Build_Promotion_Completed.EventCode;
        public int? ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        public string BuildNumber { get; set; }
        public int? EnvironmentId { get; set; }
    }

    public sealed partial class BuildRejectedEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Build_Rejected.EventCode;
        public int? ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        public string BuildNumber { get; set; }
    }

    public sealed partial class ReleaseCreatedEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Release_Created.EventCode;
        public int? ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
    }

    public sealed partial class ReleaseDeployedEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Release_Deployed.EventCode;
        public int? ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        public int? StageId { get; set; }
    }

    public sealed partial class ExecutionCompleteEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Execution_Complete.EventCode;
        public int ExecutionId { get; set; }
    }

    public sealed partial class ServerErrorEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Server_Error.EventCode;
        public int ServerId { get; set; }
    }

    public sealed partial class DeploymentPlanModifiedEvent : BuildMasterEvent
    {
        public static readonly string EventCode = EventTypes.Deployment_Plan_Modified.EventCode;
        public int PlanId { get; set; }
    }
}
