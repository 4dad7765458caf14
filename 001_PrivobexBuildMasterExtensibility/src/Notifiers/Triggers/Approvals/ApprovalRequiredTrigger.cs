/*
 * Emails the approvers a build still needs for its next environment once that build finishes a
 * promotion. EventOccured loads the build row and applies the application and environment filters.
 * It then finds the approval requirements of type other than "A" that are not yet met, resolves
 * them to user or group email addresses and stores these in EmailAddresses before handing off to
 * the base notifier. It also puts the build data set and a config data set into context.Data,
 * which BuildSubject, BuildTextBody and BuildHtmlBody cast back, so they rely on EventOccured
 * having set it. ToString summarizes the trigger's settings.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Templating;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.Approvals
{
    [NotifierProperties(
        "Approval Required", 
        "Emails a reminder to approve the next build promotion once promotion to the environment immediately prior is completed."
    )]
    [CustomEditor(typeof(ApprovalRequiredTriggerEditor))]
    public sealed class ApprovalRequiredTrigger : ApplicationEmailNotifierBase, ITrigger
    {
        public override EventType[] Events
        {
            get { return new EventType[] { EventTypes.Build_Promotion_Completed }; }
        }

        public override void EventOccured(NotificationContext context)
        {
            // The event details are cast directly, so a missing or differently typed detail throws
            // here.
            var ds = StoredProcs.Builds_GetBuild(
                    (int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id),
                    (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number),
                    (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Build_Number)
                ).ExecuteDataSet("Builds_Extended");

            // First throws if the stored procedure returned no row for the build.
            var buildData = ds.Tables["Builds_Extended"].AsStrongTyped<Builds_Extended>().First();

            if (!this.AllApplications && this.ApplicationId != buildData.Application_Id)
                return;

            // The filter is matched against the build's next environment, the one awaiting
            // approval, not the one just promoted to.
            if (!this.AllEnvironments && this.EnvironmentId != buildData.Next_Environment_Id)
                return;

            var promotions = StoredProcs
                .Promotions_GetApprovalsReceived(buildData.Application_Id, buildData.Release_Number, buildData.Build_Number, buildData.Next_Environment_Id, null)
                .Execute();

            // For each requirement, g holds the approvals received against it. The requirement
            // counts as met, and becomes null, once that count reaches RequiredInGroup_Count, or 1
            // when that is null. For example, a requirement needing 2 with 1 approval stays and
            // its principal is emailed.
            var emailRequirements = from r in promotions.BuildPromotionRequirements_Extended
                                    where r.RequirementType_Code != "A"
                                    join a in promotions.BuildApprovalsReceived_Extended
                                        on r.Requirement_Id equals a.Original_Requirement_Id into g
                                    select g.Count() >= (r.RequiredInGroup_Count ?? 1) ? null : r;

            var directory = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId);

            // "G" requirements expand to every group member; the others are looked up as one user,
            // and a null from TryGetUser is dropped by the next filter. Addresses are deduplicated
            // ignoring case, so a person in two groups gets one email.
            var to = emailRequirements.Where(r => r != null)
                .SelectMany(a => a.RequirementType_Code == "G" ? directory.GetGroupMembers(a.Principal_Name) : new[] { directory.TryGetUser(a.Principal_Name) })
                .Where(u => u != null && !string.IsNullOrEmpty(u.EmailAddress))
                .Select(u => u.EmailAddress)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Nothing is sent when every requirement is met or no approver has an email address.
            if (to.Length == 0)
                return;

            // The notifier's own EmailAddresses is overwritten with the computed recipients each
            // time the event fires.
            this.EmailAddresses = string.Join(",", to);

            // The base URL is not in the build data, so it is passed to templates as a one-row
            // "Config" table in a data set named "Ex".
            var config = new DataSet("Ex");
            var table = config.Tables.Add("Config");
            table.Columns.Add("BuildMaster_BaseUrl");
            table.Rows.Add(CoreExConfig.BuildMaster_BaseUrl);

            context.Data = new DataContext(ds, config);

            base.EventOccured(context);
        }
        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            // DataSets[0] is the build data set that EventOccured passed first to DataContext.
            var data = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"].Rows[0];

            writer.Write(
                "Approval Required for {0} - {1} Release {2}{3}, Build {4}",
                data["Next_Environment_Name"],
                data["Application_Name"],
                data["Release_Number"],
                Util.ConcatNE(" (", data["Release_Name"], ")"),
                data["Build_Number"]
            );
        }
        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            var data = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"].Rows[0];

            // The text body builds the link from the base URL and the build's ids, and shows "N/A"
            // when the release has no name.
            writer.Write(
@"A BuildMaster build requires your approval before it is promoted to {0}.

You may visit the following link to view a summary of build details and to mark your approval:

{1}/applications/{2}/builds/build?releaseNumber={3}&buildNumber={4}

Build Details
-------------
Created By - {5} on {6}
Workflow - {7}

Application Details
-------------------
Name - {8}
Release Number - {9}
Release Name - {10}",
                data["Next_Environment_Name"],
                CoreExConfig.BuildMaster_BaseUrl,
                data["Application_Id"],
                data["Release_Number"],
                data["Build_Number"],
                data["CreatedBy_User_Name"],
                data["CreatedOn_Date"],
                data["Workflow_Name"],
                data["Application_Name"],
                data["Release_Number"],
                data["Release_Name"].CoalesceStr("N/A")
            );
        }
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            // The HTML body comes from this template, processed against the same two data sets.
            Template template = new Template(NUtil.GetHtmlEmailTemplate("ApprovalRequiredTemplate.html"));
            template.Process((DataContext)context.Data, writer);
        }

        public override string ToString()
        {
            string toElement = this.EmailAddresses;
            // Long recipient lists are cut to 22 characters plus "...", 25 in all.
            if (toElement != null && toElement.Length > 25)
                toElement = toElement.Substring(0, 22) + "...";

            string appElement;

            try
            {
                // 0 is the editor's "(all applications)" value.
                if (this.ApplicationId == 0)
                {
                    appElement = "any application";
                }
                else
                {
                    appElement = StoredProcs.Applications_GetApplication(this.ApplicationId)
                        .ExecuteDataRow()["Application_Name"].ToString();
                }
            }
            catch
            {
                // A failed lookup, such as for a deleted application, shows the id instead, so the
                // summary still renders.
                appElement = "(App #" + this.ApplicationId + ")";
            }

            string envElement;

            try
            {
                if (this.EnvironmentId == 0)
                {
                    envElement = "any environment";
                }
                else
                {
                    envElement = StoredProcs.Environments_GetEnvironment(this.EnvironmentId)
                        .ExecuteDataRow()["Environment_Name"].ToString();
                }
            }
            catch
            {
                // Same fallback as for the application: the environment id replaces a name that
                // could not be read.
                envElement = "(Env #" + this.EnvironmentId + ")";
            }

            return String.Format("Notify {0} that an approval is required for {1} in {2}.", toElement, appElement, envElement);
        }
    }
}
