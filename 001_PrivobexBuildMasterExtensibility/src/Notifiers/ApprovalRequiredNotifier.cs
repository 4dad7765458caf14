/*
 * Emails the notifier's owner when a build promotion completes and the owner must approve the
 * build's promotion to its next environment. It loads the build and stops if there is no next
 * environment or if the build falls outside the application and environment filters. It then
 * compares the next environment's user and group requirements with the approvals already received.
 * Only if an unmet requirement names the owner, directly or through group membership in the
 * configured user directory, does it store the build data and a config table in context.Data. The
 * base class then builds and sends the email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Templating;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    [CustomEditor(typeof(ApprovalRequiredNotifierEditor))]
    [NotifierProperties("Approval Required", "Emails a reminder to approve the next build promotion once promotion to the environment immediately prior is completed")]
    public sealed class ApprovalRequiredNotifier : ApplicationEmailNotifierBase
    {
        public override void EventOccured(NotificationContext context)
        {
            // object that will contain build data
            DataSet buildData = StoredProcs.Builds_GetBuild(
                (int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id),
                (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number),
                (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Build_Number)
                ).ExecuteDataSet(
                    "Builds_Extended"
                );

            // Rows[0] assumes the promoted build exists; an empty table throws here.
            DataRow buildInfo = buildData.Tables["Builds_Extended"].Rows[0];

            // checking to make sure there is a next environment
            if (Convert.IsDBNull(buildInfo["Next_Environment_Id"]))
                return;

            // ApplicationId 0 matches every application; otherwise the build's application must
            // equal the configured id.
            if (!this.AllApplications && (this.ApplicationId != (int)buildInfo["Application_Id"]))
                return;

            // Filters on the environment the build is heading to next, since that is where
            // approval is needed.
            if (!this.AllEnvironments && (this.EnvironmentId != (int)buildInfo["Next_Environment_Id"]))
                return;

            // Get necessary build promotion/approval data
            var approvalData = StoredProcs.Promotions_GetApprovalsReceived(
                (int)buildInfo["Application_Id"],
                (string)buildInfo["Release_Number"],
                (string)buildInfo["Build_Number"],
                (int?)buildInfo["Next_Environment_Id"],
                null)
                .Execute();

            // User and group requirements that still lack approvals
            var approvalsNeeded = approvalData.BuildPromotionRequirements_Extended
                .Where(r => r.RequirementType_Code != "A")
                .GroupJoin(
                    approvalData.BuildApprovalsReceived_Extended,
                    r => r.Requirement_Id,
                    a => a.Original_Requirement_Id,
                    (r, a) =>
                    {
                        // Each requirement not of type "A" is paired with the approvals whose
                        // Original_Requirement_Id matches it. A group needing 2 with one approval
                        // stays unmet, and a requirement with a null count needs 1, so a single
                        // approval satisfies it.
                        if (a.Count() < (r.RequiredInGroup_Count ?? 1))
                            return r;

                        // Satisfied requirements become null here and are removed by the Where
                        // that follows.
                        return null;
                    })
                .Where(r => r != null);

            // boolean represents whether approval is needed
            bool needApproval = false;

            // The query is lazy and runs here; the loop stops at the first unmet requirement that
            // names the owner.
            foreach (var needed in approvalsNeeded)
            {
                var principalName = needed.Principal_Name;

                // The user directory is resolved from the configured directory id on every
                // iteration.
                var userDirectory = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId);

                IEnumerable<Privobex.BuildMaster.Extensibility.UserDirectories.IUserDirectoryUser> usersNeeded;
                // A "U" requirement names one user, and TryGetUser may give null, which the inner
                // loop skips; any other code is treated as a group name whose members are listed.
                if (needed.RequirementType_Code == "U")
                    usersNeeded = new[] { userDirectory.TryGetUser(principalName) };
                else
                    usersNeeded = userDirectory.GetGroupMembers(principalName);

                foreach (var user in usersNeeded)
                {
                    // Plain string equality, so the owner's user name must match the directory
                    // user's name exactly, including case.
                    if (user != null && user.Name == context.OwnerUserName)
                    {
                        needApproval = true;
                        // This break leaves only the user loop; the check below then ends the
                        // requirement loop.
                        break;
                    }
                }

                if (needApproval)
                    break;
            }

            // When no unmet requirement involves the owner, no email is sent.
            if (!needApproval)
                return;

            // Unlike the received notifier, the Config table holds only the base URL, since no
            // approver is involved.
            DataSet extraData = new DataSet("Ex");
            var config = extraData.Tables.Add("Config");
            config.Columns.Add("BuildMaster_BaseUrl");
            config.Rows.Add(CoreExConfig.BuildMaster_BaseUrl);

            // buildData goes first because the subject and text builders read DataSets[0].
            context.Data = new DataContext(new DataSet[] { buildData, extraData });

            base.EventOccured(context);
        }

        /// <summary>
        /// Same subject layout as the received notifier, built from row 0 of the build data stored
        /// by EventOccured.
        /// </summary>
        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            var row = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"].Rows[0];

            writer.Write(
                "Approval Required for {0} - {1} Release {2}{3}, Build {4}",
                row["Next_Environment_Name"],
                row["Application_Name"],
                row["Release_Number"],
                Util.ConcatNE(" (", row["Release_Name"], ")"), row["Build_Number"]
            );
        }
        /// <summary>
        /// Same link and detail layout as the received notifier, but without an approver
        /// placeholder.
        /// </summary>
        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            var row = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"].Rows[0];

            writer.Write(
                "A BuildMaster build requires your approval before it is promoted to {0}.\r\n" +
                "\r\n" +
                "You may visit the following link to view a summary of build details and to mark your approval:\r\n" +
                "\r\n" +
                "{1}/applications/{2}/builds/build?releaseNumber={3}&buildNumber={4}\r\n" +
                "\r\n" +
                "Build Details\r\n" +
                "-------------\r\n" +
                "Created By - {5} on {6}\r\n" +
                "Workflow - {7}\r\n" +
                "\r\n" +
                "Application Details\r\n" +
                "-------------------\r\n" +
                "Name - {8}\r\n" +
                "Release Number - {9}\r\n" +
                "Release Name - {10}",
                row["Next_Environment_Name"],
                CoreExConfig.BuildMaster_BaseUrl,
                row["Application_Id"], row["Release_Number"], row["Build_Number"],
                row["CreatedBy_User_Name"], row["CreatedOn_Date"],
                row["Workflow_Name"],
                row["Application_Name"], row["Release_Number"], Util.CoalesceStr(row["Release_Name"], "N/A")
            );
        }
        /// <summary>
        /// Renders the embedded HTML template against the DataContext filled by EventOccured.
        /// </summary>
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            new Template(NUtil.GetHtmlEmailTemplate("ApprovalRequiredTemplate.html")).Process((DataContext)context.Data, writer);
        }

        /// <summary>
        /// A 30-character address list is shown as its first 22 characters plus "...". A failed
        /// name lookup falls back to showing the id.
        /// </summary>
        public override string ToString()
        {
            string emailAddresses = this.EmailAddresses;
            if ((emailAddresses != null) && (emailAddresses.Length > 25))
                emailAddresses = emailAddresses.Substring(0, 22) + "...";

            string app;
            try
            {
                if (this.ApplicationId == 0)
                    app = "any application";
                else
                    app = StoredProcs.Applications_GetApplication((int)this.ApplicationId).ExecuteDataRow()["Application_Name"].ToString();
            }
            catch
            {
                // Any lookup exception falls back to the numeric application id.
                app = "(App #" + this.ApplicationId + ")";
            }

            string env;
            try
            {
                if (this.EnvironmentId == 0)
                    env = "any environment";
                else
                    env = StoredProcs.Environments_GetEnvironment((int)this.EnvironmentId).ExecuteDataRow()["Environment_Name"].ToString();
            }
            catch
            {
                // Any lookup exception falls back to the numeric environment id.
                env = "(Env #" + this.EnvironmentId + ")";
            }

            return String.Format("Notify {0} that an approval is required for {1} in {2}.", emailAddresses, app, env);
        }

        /// <summary>
        /// Fires on completed promotions, which supply the Application_Id, Release_Number and
        /// Build_Number details read in EventOccured.
        /// </summary>
        public override EventType[] Events
        {
            get { return new[] { EventTypes.Build_Promotion_Completed }; }
        }
    }
}
