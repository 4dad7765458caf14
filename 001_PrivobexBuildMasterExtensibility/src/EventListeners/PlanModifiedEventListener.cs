/*
 * Registers an email event listener for modified deployment plans that sends nothing. Each time
 * the event arrives, it only logs an error saying this notification is no longer supported.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Events;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    [DisplayName("Email Notification: Plan Modified")]
    [Description("Sends an email when a deployment plan has been modified.")]
    [EventListenerProperties(RequiresManageAllPrivileges = false)]
    [Obsolete]
    public sealed class PlanModifiedEventListener : EmailEventListenerBase<DeploymentPlanModifiedEvent>
    {
        public override void EventOccurred(DeploymentPlanModifiedEvent eventDetails)
        {
            this.Log(MessageLevel.Error, "Email Notification: Plan Modified is no longer supported");
        }
    }
}
