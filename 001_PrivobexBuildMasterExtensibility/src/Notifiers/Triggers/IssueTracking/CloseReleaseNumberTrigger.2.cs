/*
 * Closes a release number in an issue tracker when a release is deployed to the final stage of its
 * application's pipeline. EventOccured handles each Release_Deployed event and stops unless the
 * deployed stage is the last one. It then matches the event's application against ApplicationId
 * or, failing that, against ApplicationGroupId through a group lookup. A match goes to
 * ReleaseDeployedEventOccurred, which opens a provider proxy for the application's tracker and
 * asks it to close the number. ToString builds the trigger's description.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Proxies;
using static Privobex.Util;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.IssueTracking
{
    [CustomEditor(typeof(CloseReleaseNumberTriggerEditor))]
    [NotifierProperties(
        "Close Release Number",
        "Closes a Release Number in an Application's Issue Tracker when a Release of that application is deployed to the last stage specified."
    )]
    public sealed class CloseReleaseNumberTrigger : NotifierBase, ITrigger
    {
        /// <summary>
        /// Id of a single application to watch, where 0 means none is set. ToString and the
        /// missing-tracker check in ReleaseDeployedEventOccurred both branch on it.
        /// </summary>
        [Persistent]
        public int ApplicationId { get; set; }

        /// <summary>
        /// Id of an application group to watch. It is used only when the event's application is not
        /// ApplicationId itself and this value is above 0.
        /// </summary>
        [Persistent]
        public int ApplicationGroupId { get; set; }

        public override EventType[] Events { get { return new[] { EventTypes.Release_Deployed }; } }

        public override void EventOccured(NotificationContext context)
        {
            int applicationId;
            int releaseRevision;
            string releaseNumber;

            applicationId = (int)context.GetDetail(EventTypes.Release_Deployed.EventDetails.Application_Id);
            releaseNumber = context.GetDetail(EventTypes.Release_Deployed.EventDetails.Release_Number).ToString();
            releaseRevision = (int)context.GetDetail(EventTypes.Release_Deployed.EventDetails.Release_Revision);

            var stageId = (int)context.GetDetail(EventTypes.Release_Deployed.EventDetails.Stage_Id);
            // The ruleset is found through the stage's own application, and its last entry is
            // taken as the final stage. For stages 10, 11 and 12, a deploy to 11 returns below and
            // a deploy to 12 goes on. An empty stage list gives null and also returns.
            var pipelineStage = Pipeline.GetPipelineStageRuleset(Pipeline.GetStageById(stageId).Application_Id).ApplicationStageList.LastOrDefault();

            if (pipelineStage == null || pipelineStage.Stage_Id != stageId)
                return;

            if (this.ApplicationId == applicationId)
            {
                this.ReleaseDeployedEventOccurred(applicationId, releaseNumber);
            }
            else if (this.ApplicationGroupId > 0)
            {
                // First throws if the lookup returns no row. An application with no group has a
                // null ApplicationGroup_Id and does not match.
                Applications_Extended application = StoredProcs.Applications_GetApplication(applicationId).Execute().Applications_Extended.First();
                int? appGroupId = application.ApplicationGroup_Id;
                if (appGroupId != null && appGroupId == this.ApplicationGroupId)
                {
                    this.ReleaseDeployedEventOccurred(applicationId, releaseNumber);
                }
            }
        }

        public override string ToString()
        {
            // ApplicationId is checked before ApplicationGroupId, so when both are set the
            // description names the application only.
            if (this.ApplicationId != 0)
            {
                string providerName;
                string applicationName;

                try
                {
                    var application = StoredProcs.Applications_GetApplication(this.ApplicationId).ExecuteDataRow();
                    applicationName = application["Application_Name"].ToString();

                    var provider = StoredProcs.Providers_GetProvider((int?)application["IssueTracking_Provider_Id"]).ExecuteDataRow();
                    if (provider == null)
                        return "Invalid configuration: application does not have an issue tracker.";
                    providerName = (string)provider["Provider_Name"];
                }
                catch
                {
                    // Reached on any exception from the lookups, for example when the provider id
                    // column holds DBNull and the int? cast fails.
                    providerName = "(unknown)";
                    applicationName = "(unknown)";
                }
                return string.Format("Close a Release Number in {0} when a Release of {1} is deployed to the last stage specified.",
                    providerName, applicationName);
            }
            else if (this.ApplicationGroupId != 0)
            {
                var group = StoredProcs.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ExecuteDataRow();

                return string.Format("Close a Release Number in the associated Issue Tracker when a Release of any Application in the {0} Group is deployed to the last stage specified.",
                    (group != null) ? group["ApplicationGroup_Name"] : "(unknown)");
            }
            else
                return string.Empty;
        }

        private void ReleaseDeployedEventOccurred(int applicationId, string releaseNumber)
        {
            var application = StoredProcs.Applications_GetApplication(applicationId).ExecuteDataRow();

            // With no tracker, a trigger that has ApplicationId set throws, while a group-only
            // trigger skips the application silently. The test is on ApplicationId, not on which
            // path matched.
            if (Convert.IsDBNull(application["IssueTracking_Provider_Id"]))
            {
                if (this.ApplicationId > 0)
                    throw new InvalidOperationException("Application " + application["Application_Name"] + " does not have an issue tracker associated with it.");
                else
                    return;
            }
            // The using block disposes the proxy after the call. The category filter is set before
            // the closer runs, so the provider already has it when CloseReleaseNumber is called.
            using (ProxiedProvider i3 = Proxy.CreateProviderProxy((int)application["IssueTracking_Provider_Id"]))
            {
                dynamic categoryFilterable = i3.TryGetService<ICategoryFilterable>();
                if (categoryFilterable != null)
                    categoryFilterable.CategoryIdFilter = Persistence.DeserializeToStringArray(application["IssueTracking_CategoryIdList_Text"].ToString());

                dynamic closer = i3.TryGetService<IReleaseNumberCloser>();
                // A provider without the closer service is skipped without error.
                if (closer != null)
                    closer.CloseReleaseNumber(releaseNumber);
            }
        }
    }
}
