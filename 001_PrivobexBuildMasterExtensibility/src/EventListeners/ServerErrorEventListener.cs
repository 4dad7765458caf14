using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>
    /// Mails, as the Server Error notifier does, when the agent of a server in one of the chosen environments (any
    /// server when none is chosen) cannot be reached.
    /// </summary>
    [DisplayName("Email Notification: Server Error")]
    [Description("Sends an email when there is an error with a BuildMaster agent.")]
    [CustomEditor(typeof(ServerErrorEventListenerEditor))]
    public sealed class ServerErrorEventListener : EmailEventListenerBase<ServerErrorEvent>
    {
        [Persistent]
        [CustomEditor(typeof(EnvironmentListPropertyEditor))]
        public string[] Environments { get; set; }

        public override void EventOccurred(ServerErrorEvent eventDetails)
        {
            // The editor stores an empty filter as one empty name.
            var environments = (this.Environments ?? new string[0]).Where(e => !string.IsNullOrEmpty(e)).ToList();
            if (environments.Count > 0 && !DB.Environments_GetEnvironmentsAndServers(false).EnvironmentServers_Extended
                .Any(s => s.Server_Id == eventDetails.ServerId && environments.Contains(s.Environment_Name, StringComparer.OrdinalIgnoreCase)))
                return;

            new ServerErrorNotifier { EmailAddresses = string.Join(",", this.Recipients) }
                .EventOccured(new NotificationContext(eventDetails.EventType, eventDetails.Details, this.OwnerUsername));
        }
    }
}
