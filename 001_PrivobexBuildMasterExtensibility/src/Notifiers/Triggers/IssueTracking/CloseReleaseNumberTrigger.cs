/*
 * Closes a release number in an application's issue tracker when a release is deployed. The
 * trigger is configured for one application, for an application group, or both. EventOccured
 * checks the deployed release's application against these and calls CloseRelease on a match.
 * CloseRelease opens a provider proxy for the application's issue tracker and applies the
 * application's category filter if the provider supports one. It then asks the provider to close
 * the release number if it offers that service.
 */
using System;
using System.Data;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.BuildMaster.Proxies;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.IssueTracking
{
    [NotifierProperties("Close Release Number", "Close a Release Number in an Application's Issue Tracker when a Release of that application is deployed.")]
    [CustomEditor(typeof(CloseReleaseNumberTriggerEditor))]
    public sealed class CloseReleaseNumberTrigger : NotifierBase, ITrigger
    {
        /// <summary>
        /// When nonzero, ToString describes the trigger for this application. When positive, it
        /// makes CloseRelease throw for an application without a tracker.
        /// </summary>
        [Persistent]
        public int ApplicationId { get; set; }

        /// <summary>
        /// Zero disables group matching in EventOccured.
        /// </summary>
        [Persistent]
        public int ApplicationGroupId { get; set; }

        public override EventType[] Events
        {
            get { return new[] { EventTypes.Release_Deployed }; }
        }

        public override void EventOccured(NotificationContext context)
        {
            var applicationId = (int)context.GetDetail(EventTypes.Release_Modified.EventDetails.Application_Id);
            var releaseNumber = context.GetDetail(EventTypes.Release_Modified.EventDetails.Release_Number).ToString();

            // A direct application match is tried first, and the group is only looked up when that
            // fails and a group id is set.
            if (this.ApplicationId == applicationId)
            {
                this.CloseRelease(applicationId, releaseNumber);
            }
            else if (this.ApplicationGroupId != 0)
            {
                // see if the applog id is in the same group
                var applicationGroupId = StoredProcs.Applications_GetApplication(applicationId).Execute().Applications_Extended.First().ApplicationGroup_Id;
                if (applicationGroupId == this.ApplicationGroupId)
                {
                    this.CloseRelease(applicationId, releaseNumber);
                }
            }
        }

        public override string ToString()
        {
            if (this.ApplicationId != 0)
            {
                string provider, application;
                // Any failure while looking up names sets both to "(unknown)", except a missing
                // provider row, which returns a configuration message instead.
                try
                {
                    var row = StoredProcs.Applications_GetApplication(this.ApplicationId).ExecuteDataRow();
                    application = row["Application_Name"].ToString();
                    var providerRow = StoredProcs.Providers_GetProvider((int?)row["IssueTracking_Provider_Id"]).ExecuteDataRow();
                    if (providerRow == null)
                        return "Invalid configuration: application does not have an issue tracker.";

                    provider = (string)providerRow["Provider_Name"];
                }
                catch
                {
                    provider = "(unknown)";
                    application = "(unknown)";
                }

                return string.Format(
                    "Close the Release Number in {0} when a Release of {1} is deployed in BuildMaster.",
                    provider,
                    application
                );
            }
            else if (this.ApplicationGroupId != 0)
            {
                var row = StoredProcs.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ExecuteDataRow();
                return string.Format(
                    "Close the Release Number in the associated Issue Tracker when a Release of any Application in the {0} Group is deployed in BuildMaster.",
                    row == null ? "(unknown)" : row["ApplicationGroup_Name"]
                );
            }
            else
            {
                // With neither id set, the trigger has no description.
                return string.Empty;
            }
        }

        private void CloseRelease(int applicationId, string releaseNumber)
        {
            var app = StoredProcs.Applications_GetApplication(applicationId).ExecuteDataRow();
            // Without a tracker, a trigger with a positive ApplicationId throws, even when the
            // event matched through the group, while a group-only trigger skips the application
            // silently.
            if (Convert.IsDBNull(app["IssueTracking_Provider_Id"]))
            {
                if (this.ApplicationId > 0)
                    throw new InvalidOperationException("Application " + app["Application_Name"].ToString() + " does not have an issue tracker associated with it.");
            }
            else
            {
                // The proxy is disposed after both service calls.
                using (var provider = Util.Proxy.CreateProviderProxy((int)app["IssueTracking_Provider_Id"]))
                {
                    // Filtering is optional: the stored category id list is deserialized and
                    // applied only when the provider offers ICategoryFilterable.
                    dynamic issueTracker = provider.TryGetService<ICategoryFilterable>();
                    if (issueTracker != null)
                    {
                        issueTracker.CategoryIdFilter = Util.Persistence.DeserializeToStringArray(app["IssueTracking_CategoryIdList_Text"].ToString());
                    }

                    // A provider without IReleaseNumberCloser leaves the release number unchanged
                    // and raises no error.
                    var closer = provider.TryGetService<IReleaseNumberCloser>();
                    if (closer != null)
                        closer.CloseReleaseNumber(releaseNumber);
                }
            }
        }
    }
}
