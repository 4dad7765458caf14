/*
 * Publishes event details to a URL by delegating to PublishEventDetailsTrigger. The listener only
 * stores the URL, method, body format and event codes. On each event it builds a new trigger with
 * those settings and feeds it a NotificationContext made from the event type and details.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners.General
{
    /// <summary>
    /// Publishes the details of the chosen events to a URL, as the Publish Event Details trigger does.
    /// </summary>
    [DisplayName("Publish Event Details")]
    [Description("Publishes event details of an event occurrence to a specified URL with a specified format.")]
    [CustomEditor(typeof(PublishDetailsEventListenerEditor))]
    public sealed class PublishDetailsEventListener : EventListenerBase
    {
        [Persistent]
        public string Url { get; set; }

        [Persistent]
        public string HttpMethod { get; set; }

        [Persistent]
        public ContentType BodyContentType { get; set; }

        [Persistent]
        [CustomEditor(typeof(EventListPropertyEditor))]
        public string[] EventCodes { get; set; }

        /// <summary>
        /// A null EventCodes subscribes to no events.
        /// </summary>
        public override IEnumerable<string> GetEventTypes() => this.EventCodes ?? new string[0];

        /// <summary>
        /// The cast converts BodyContentType by numeric value, so this enum's members must keep the
        /// trigger's order; reordering either enum would silently change the format sent. The
        /// trigger is created anew for every event, so it holds no state between events.
        /// </summary>
        public override void EventOccurred(BuildMasterEvent eventDetails) => new PublishEventDetailsTrigger
        {
            Url = this.Url,
            HttpMethod = this.HttpMethod,
            BodyContentType = (PublishEventDetailsTrigger.ContentType)this.BodyContentType,
            EventCodes = this.EventCodes
        }.EventOccured(new NotificationContext(eventDetails.EventType, eventDetails.Details, null));

        /// <summary>
        /// The same formats, in the same order, as the trigger's.
        /// </summary>
        public enum ContentType
        {
            /// <summary>
            /// Json has the value 0, so a listener whose format was never set publishes JSON.
            /// </summary>
            Json,
            FormUrlEncoded,
            Xml
        }
    }
}
