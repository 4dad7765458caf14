/*
 * Runs a named plan each time one of the selected event types occurs. GetEventTypes reports the
 * subscribed codes. EventOccurred passes the event and this listener to the plan runner, then logs
 * the final status, as an error when the plan failed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.BuildMaster.Events;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners.General
{
    /// <summary>
    /// Runs a plan when one of the chosen events occurs; the plan's log goes to the listener's log.
    /// </summary>
    [DisplayName("Run Plan")]
    [Description("Runs an OtterScript plan when any of the selected events occur.")]
    [CustomEditor(typeof(OtterScriptEventListenerEditor))]
    public sealed class OtterScriptEventListener : EventListenerBase
    {
        [Persistent]
        public string PlanName { get; set; }

        [Persistent]
        [CustomEditor(typeof(EventListPropertyEditor))]
        public string[] EventCodes { get; set; }

        /// <summary>
        /// A null EventCodes subscribes to no events, rather than throwing.
        /// </summary>
        public override IEnumerable<string> GetEventTypes() => this.EventCodes ?? new string[0];

        public override void EventOccurred(BuildMasterEvent eventDetails)
        {
            var status = API.Plans.RunPlan(this.PlanName, eventDetails, this);
            // The comparison relies on ExecutionStatus ordering: Error and every status above it
            // are logged as errors, and anything lower as information.
            this.Log(status >= ExecutionStatus.Error ? MessageLevel.Error : MessageLevel.Information, $"Plan {this.PlanName} ended: {status}.");
        }

        /// <summary>
        /// A null EventCodes is shown as an empty list.
        /// </summary>
        public override ExtensionComponentDescription GetCustomDescription() =>
            new ExtensionComponentDescription("Run plan ", this.PlanName, " when any of these events occur: ", string.Join(", ", this.EventCodes ?? new string[0]));
    }
}
