/*
 * Handles a completed build promotion by mailing a reminder when approvals for the build's next
 * environment are still missing. EventOccurred loads the build and reads the approval requirements
 * and received approvals for that environment. It resolves each short user or group requirement to
 * people through the configured user directory. It then builds the recipient list from those
 * people and EmailAddresses according to Behavior, and sends one mail with a plain-text body and
 * an HTML body. Each empty result (no build, no next environment, nobody missing, no recipients)
 * ends the method without mailing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners.Approvals
{
    /// <summary>
    /// Mails a reminder when a build is promoted and approvals for its next environment are still missing, to the
    /// users whose approval is missing and/or the addresses specified, as Behavior says.
    /// </summary>
    [DisplayName("Email Notification: Approval Required")]
    [Description("Sends an email when a build is promoted and approvals for its next promotion are still required.")]
    [CustomEditor(typeof(ApprovalRequiredEventListenerEditor))]
    public sealed class ApprovalRequiredEventListener : EmailEventListenerBase<BuildPromotionCompletedEvent>
    {
        /// <summary>
        /// Chooses how the required users and the configured EmailAddresses combine into the
        /// recipient list.
        /// </summary>
        [Persistent]
        public EmailBehavior Behavior { get; set; }

        public override void EventOccurred(BuildPromotionCompletedEvent eventDetails)
        {
            var build = StoredProcs.Builds_GetBuild(eventDetails.ApplicationId, eventDetails.ReleaseNumber, eventDetails.BuildNumber).Execute().FirstOrDefault();
            // Exits when the build is not found or has no next environment, since no approval can
            // be pending then.
            if (build?.Next_Environment_Id == null)
                return;

            // As the Approval Required trigger: the users, and group members, of each user or group requirement that has
            // fewer approvals than it needs.
            var approvals = StoredProcs.Promotions_GetApprovalsReceived(build.Application_Id, build.Release_Number, build.Build_Number, build.Next_Environment_Id, null).Execute();
            var directory = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId);
            // Requirements of type "A" are skipped. A requirement is short when fewer approvals
            // trace back to it than its RequiredInGroup_Count, which defaults to 1. For example, a
            // group needing 2 with 1 approval is short, and all of its members are mailed. Type
            // "G" expands to group members; any other type is looked up as one user. Unknown users
            // and users without an email address are dropped.
            var required = approvals.BuildPromotionRequirements_Extended
                .Where(r => r.RequirementType_Code != "A" && approvals.BuildApprovalsReceived_Extended.Count(a => a.Original_Requirement_Id == r.Requirement_Id) < (r.RequiredInGroup_Count ?? 1))
                .SelectMany(r => r.RequirementType_Code == "G" ? directory.GetGroupMembers(r.Principal_Name) : new[] { directory.TryGetUser(r.Principal_Name) })
                .Where(u => !string.IsNullOrEmpty(u?.EmailAddress))
                .Select(u => u.EmailAddress)
                .ToList();
            // When no approval is missing, nothing is sent, not even to the specified addresses.
            if (required.Count == 0)
                return;

            var specified = this.EmailAddresses ?? new string[0];
            // AllUsers takes the specified addresses plus the required ones. FilteredUsers keeps
            // only required addresses that also appear in the specified list. SpecifiedUsers, like
            // any other value, takes the specified list alone. Duplicates are removed
            // case-insensitively.
            var to = (this.Behavior == EmailBehavior.AllUsers ? specified.Concat(required)
                : this.Behavior == EmailBehavior.FilteredUsers ? required.Where(a => specified.Contains(a, StringComparer.OrdinalIgnoreCase))
                : specified).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (to.Count == 0)
                return;

            // Release and build numbers are escaped because they become query-string values.
            var url = $"{CoreExConfig.BuildMaster_BaseUrl}/applications/{build.Application_Id}/builds/build?releaseNumber={Uri.EscapeDataString(build.Release_Number)}&buildNumber={Uri.EscapeDataString(build.Build_Number)}";
            var text = $"Build {build.Build_Number} of {build.Application_Name} release {build.Release_Number} requires approval before it is promoted to {build.Next_Environment_Name}.";
            // The text is HTML-encoded and the URL attribute-encoded for the HTML body; the plain
            // body carries them unchanged.
            this.SendMail(
                to,
                $"Approval Required for {build.Next_Environment_Name} - {build.Application_Name} Release {build.Release_Number}, Build {build.Build_Number}",
                text + "\r\n\r\n" + url,
                $"<p>{HttpUtility.HtmlEncode(text)}</p><p><a href=\"{HttpUtility.HtmlAttributeEncode(url)}\">Build details and approval</a></p>"
            );
        }

        public enum EmailBehavior
        {
            AllUsers,
            FilteredUsers,
            SpecifiedUsers
        }
    }
}
