// Plain stand-in of the host's notifier SDK (Privobex.BuildMaster.Extensibility.Notifiers): the server hands each event
// that occurs to the notifiers and triggers that subscribe to it.
using Privobex.BuildMaster.Events;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public abstract partial class NotifierBase
    {
        /// <summary>The events this notifier subscribes to.</summary>
        public abstract EventType[] Events { get; }
        public abstract void EventOccured(NotificationContext context);
    }

    /// <summary>A notifier that acts (promotes, runs, publishes ...) rather than only informs.</summary>
    public partial interface ITrigger
    {
    }

    /// <summary>One occurrence of an event: its details, and the user who owns the notifier.</summary>
    public sealed partial class NotificationContext
    {
        private readonly IReadOnlyDictionary<string, object> details;

        public NotificationContext(EventType eventType, IReadOnlyDictionary<string, object> details, string ownerUserName)
        {
            this.Event = eventType;
            this.details = details;
            this.OwnerUserName = ownerUserName;
        }

        public EventType Event { get; }
        public string OwnerUserName { get; }
        /// <summary>What the notifier keeps for building its message.</summary>
        public object Data { get; set; }
        public IEnumerable<KeyValuePair<string, object>> OccurrenceDetails => this.details;

        /// <summary>The detail's value, or null when the occurrence has none of that name.</summary>
        public object GetDetail(string detailKey) => this.details.TryGetValue(detailKey, out var value) ? value : null;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class NotifierPropertiesAttribute : Attribute
    {
        public NotifierPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }
}
