/*
 * Emails a notice when a build approval is added. The approval id from the event is used to load
 * the approval and then its build. The event is dropped if the build falls outside the configured
 * application or next-environment filter. The approvals for that build and next environment are
 * then reloaded to find the approver's user name. The build data and a one-row config table go
 * into context.Data before the base class writes and sends the email. The subject, text and HTML
 * builders all read that DataContext and the userName field, so EventOccured must fill both before
 * calling base.EventOccured.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Templating;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    [CustomEditor(typeof(ApprovalReceivedNotifierEditor))]
    [NotifierProperties("Approval Received", "Emails a notification that an approval has been received by BuildMaster.")]
    public sealed class ApprovalReceivedNotifier : ApplicationEmailNotifierBase
    {
        /// <summary>
        /// Approver's user name, set in EventOccured just before base.EventOccured runs the body
        /// builders; BuildTextBody writes it as placeholder {11} and it also goes into the Config
        /// table for the HTML template.
        /// </summary>
        private string userName;

        /// <summary>
        /// Subscribes only to the approval-added event, which is why EventOccured can read the
        /// Approval_Id detail of that event.
        /// </summary>
        public override EventType[] Events
        {
            get { return new[] { EventTypes.Build_Approval_Added }; }
        }

        public override void EventOccured(NotificationContext context)
        {
            // The detail is unboxed as int, so a detail that is not a boxed int throws here.
            int approvalId = (int)context.GetDetail(EventTypes.Build_Approval_Added.EventDetails.Approval_Id);

            // Looks the approval up by id alone, with the application, release, build and
            // environment arguments null, and keeps only the first row.
            var approval = StoredProcs
                .Promotions_GetApprovalsReceived(null, null, null, null, approvalId)
                .Execute()
                .BuildApprovalsReceived_Extended
                .FirstOrDefault();

            // An id with no matching approval ends the event without sending anything.
            if (approval == null)
                return;

            var buildData = StoredProcs.Builds_GetBuild(
                approval.Application_Id,
                approval.Release_Number,
                approval.Build_Number
                ).ExecuteDataSet("Builds_Extended");

            // Rows[0] assumes the build exists; an empty Builds_Extended table throws here.
            var buildInfo = buildData.Tables["Builds_Extended"].Rows[0];

            // With ApplicationId 5 and a build of application 7 the event is ignored; with
            // ApplicationId 0 every application passes.
            if (!this.AllApplications && (this.ApplicationId != (int)buildInfo["Application_Id"]))
                return;

            // The filter is checked against the build's next environment, the one the approval is
            // for, not the environment it currently sits in.
            if (!this.AllEnvironments && (this.EnvironmentId != (int)buildInfo["Next_Environment_Id"]))
                return;

            // Reloads approvals for this build and next environment, filling both result tables,
            // then keeps the rows matching the event's approval id through a DataTable.Select
            // expression such as "Approval_Id = 42".
            var approvalData = StoredProcs.Promotions_GetApprovalsReceived(
                (int)buildInfo["Application_Id"],
                (string)buildInfo["Release_Number"],
                (string)buildInfo["Build_Number"],
                (int)buildInfo["Next_Environment_Id"],
                null
            ).ExecuteDataSet(
                "BuildPromotionRequirements_Extended",
                "BuildApprovalsReceived_Extended"
                ).Tables["BuildApprovalsReceived_Extended"].Select(string.Format(
                    "{0} = {1}",
                    "Approval_Id", context.GetDetail(EventTypes.Build_Approval_Added.EventDetails.Approval_Id)
                ));

            // No matching approval row means no approver name, so nothing is sent.
            if (approvalData == null || approvalData.Length == 0)
                return;

            this.userName = (string)approvalData[0]["User_Name"];

            // Second data set named "Ex" with a one-row Config table, giving the HTML template the
            // base URL and the approver's name next to the build data.
            var extraData = new DataSet("Ex");
            var config = extraData.Tables.Add("Config");
            config.Columns.Add("BuildMaster_BaseUrl");
            config.Columns.Add("User_Name");
            config.Rows.Add(CoreExConfig.BuildMaster_BaseUrl, this.userName);

            // buildData must stay first, because BuildSubject and BuildTextBody read DataSets[0].
            context.Data = new DataContext(new[] { buildData, extraData });

            // The base class now calls the three builders and sends the message.
            base.EventOccured(context);
        }

        /// <summary>
        /// Describes the notifier for display. Recipient lists longer than 25 characters are cut to
        /// their first 22 plus "...". Any failure while looking up a name falls back to showing the
        /// raw id.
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
                // Any exception from the lookup, for example a deleted application, yields text
                // like "(App #12)".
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
                env = "(Env #" + this.EnvironmentId + ")";
            }

            return String.Format("Notify {0} that an approval is received for {1} in {2}.", emailAddresses, app, env);
        }


        /// <summary>
        /// Reads row 0 of Builds_Extended from the first data set placed by EventOccured; the
        /// release name is passed to Util.ConcatNE together with the surrounding parentheses.
        /// </summary>
        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            var row = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"].Rows[0];

            writer.Write(
                "Approval Received for {0} - {1} Release {2}{3}, Build {4}",
                row["Next_Environment_Name"],
                row["Application_Name"],
                row["Release_Number"],
                Util.ConcatNE(" (", row["Release_Name"], ")"),
                row["Build_Number"]
            );
        }

        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            var builds = ((DataContext)context.Data).DataSets[0].Tables["Builds_Extended"];
            var row = builds.Rows[0];

            // Placeholder {9} repeats the release number used in the link, and {11} is the
            // approver taken from the userName field rather than from the row.
            writer.Write(
                "A BuildMaster build has been approved by {11} for promotion to {0}.\r\n" +
                "\r\n" +
                "You may visit the following link to view a summary of build details:\r\n" +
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
                row["Application_Name"], row["Release_Number"], Util.CoalesceStr(row["Release_Name"], "N/A"),
                this.userName
            );
        }
        /// <summary>
        /// Renders the embedded HTML template against the same DataContext, so both the build table
        /// and the Ex Config table are available to it.
        /// </summary>
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            new Template(NUtil.GetHtmlEmailTemplate("ApprovalReceivedTemplate.html")).Process((DataContext)context.Data, writer);
        }
    }
}
