/*
 * Creates a release number in the application's issue tracker when a release of that application
 * is created. EventOccurred hands the application id and release number to
 * ReleaseCreatedEventOccurred. That method looks up the application, creates its issue-tracking
 * provider and sets the category filter. It then calls the provider's release-creating capability,
 * and does nothing when no provider is configured.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using static Privobex.Util;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners.IssueTracking
{
    /// <summary>
    /// Creates a release in issue tracker software.
    /// </summary>
    [DisplayName("Create Release Number")]
    [Description("Create a Release Number in an application's issue tracker when a release of that application is created.")]
    [Obsolete("Closing issue tracker issues is deprecated in favor of an issue-tracking-system-specific operation in a deployment plan.")]
    public sealed class CreateReleaseEventListener : EventListenerBase<ReleaseCreatedEvent>
    {
        /// <summary>
        /// Called when the event occurs.
        /// </summary>
        /// <param name="eventDetails">Details about the event.</param>
        public override void EventOccurred(ReleaseCreatedEvent eventDetails)
        {
            // Value throws InvalidOperationException if the event's ApplicationId is null.
            ReleaseCreatedEventOccurred(eventDetails.ApplicationId.Value, eventDetails.ReleaseNumber);
        }

        private static void ReleaseCreatedEventOccurred(int applicationId, string releaseNumber)
        {
            var application = DB.Applications_GetApplication(applicationId).Applications_Extended.FirstOrDefault();
            // A missing application or one without an issue-tracking provider ends the method with
            // no error.
            if (application == null || !application.IssueTracking_Provider_Id.HasValue)
                return;

            // The using block disposes the provider after the release call, including when that
            // call throws.
            using (var provider = Util.Providers.CreateProviderFromId<IssueTrackingProviderBase>(application.IssueTracking_Provider_Id.Value))
            {
                if (provider is ICategoryFilterable filterable)
                {
                    // Set first so the provider's later work is limited to the application's
                    // categories. A null category list is treated as an empty string.
                    filterable.CategoryIdFilter = (application.IssueTracking_CategoryIdList_Text ?? string.Empty).DeserializeToStringArray();
                }

                // IReleaseNumberCreator takes precedence over IReleaseManager. A provider
                // implementing neither interface is created and disposed without any release being
                // made.
                if (provider is IReleaseNumberCreator creator)
                {
                    creator.CreateReleaseNumber(releaseNumber);
                }
                else if (provider is IReleaseManager manager)
                {
                    // The manager needs a context built from the application group, application
                    // id, release number and the deserialized filter configuration. A stored
                    // object of another type makes the cast throw.
                    var configuration = (IssueTrackerApplicationConfigurationBase)application.IssueTracking_Filter_Configuration.DeserializeFromPersistedObjectXml();
                    var context = new IssueTrackerConnectionContext(application.ApplicationGroup_Id, applicationId, releaseNumber, configuration);
                    manager.CreateRelease(context);
                }
            }
        }
    }
}
