/*
 * Sends an email when a completed build promotion is the release's deployment. EventOccured loads
 * the build and release rows. It keeps only events where the release status is Deployed, the
 * promotion's environment is the build's final environment, and the application matches the
 * configured one. It then stores both data sets in context.Data before handing off to the base
 * notifier. BuildSubject, BuildTextBody and BuildHtmlBody later read that same DataContext by data
 * set name, so the names set in EventOccured must stay in step with them.
 */
using System;
using System.IO;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Templating;
using Privobex.BuildMaster.Web;
using Privobex.Data;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    [NotifierProperties("Release Deployed", "Emails details regarding a release when it is deployed")]
    [CustomEditor(typeof(ReleaseDeployedNotifierEditor))]
    public sealed class ReleaseDeployedNotifier : ApplicationEmailNotifierBase
    {
        public override void EventOccured(NotificationContext context)
        {
            var build = StoredProcs
                .Builds_GetBuild(((int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id)), ((string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number)), ((string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Build_Number)))
                .ExecuteDataSet("Builds_Extended");
            // The name lets the subject and body builders find this data set as DataSets["Build"].
            build.DataSetName = "Build";

            var release = StoredProcs
                .Releases_GetRelease(((int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id)), ((string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number)))
                .ExecuteDataSet("Releases_Extended", "Deployables_Extended");
            release.DataSetName = "Release";

            // Both lookups expect at least one row, and Rows[0] throws if the build or release is
            // not found.
            var releaseRow = release.Tables["Releases_Extended"].Rows[0];
            var buildRow = build.Tables["Builds_Extended"].Rows[0];

            // The column is added before the filters below so the HTML template can use the
            // formatted name; the HTML-encoded name is coalesced with an italic placeholder.
            release.Tables["Releases_Extended"].Columns.Add("Release_Name_Formatted", typeof(string));
            releaseRow["Release_Name_Formatted"] = Util.CoalesceStr(HttpUtility.HtmlEncode(releaseRow["Release_Name"].ToString()), "<em>not named</em>");

            if (!ReleaseStatus.Deployed.Equals(releaseRow["ReleaseStatus_Name"]))
                return;
            // A promotion to any environment other than the build's final one is not treated as a
            // deployment.
            if (!((int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Environment_Id)).Equals(buildRow["Final_Environment_Id"]))
                return;

            // Unless the notifier covers all applications, the release must belong to the
            // configured application.
            if (!this.AllApplications && !object.Equals(this.ApplicationId, releaseRow["Application_Id"]))
                return;

            context.Data = new DataContext(release, build);
            base.EventOccured(context);
        }

        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            var data = (DataContext)context.Data;
            var releaseRow = data.DataSets["Release"].Tables["Releases_Extended"].Rows[0];
            var buildRow = data.DataSets["Build"].Tables["Builds_Extended"].Rows[0];

            writer.Write(
                "{0} {1} Build {2} deployed to {3}",
                releaseRow["Application_Name"],
                releaseRow["Release_Name"],
                buildRow["Build_Number"],
                releaseRow["Final_Environment_Name"]
            );
        }

        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            var data = (DataContext)context.Data;
            var releaseRow = data.DataSets["Release"].Tables["Releases_Extended"].Rows[0];
            var buildRow = data.DataSets["Build"].Tables["Builds_Extended"].Rows[0];

            writer.Write("Release Notes:");
            // Empty notes print "Release Notes: N/A" on one line. Otherwise the notes follow on
            // their own line with a blank line after.
            if (string.IsNullOrEmpty(buildRow["Release_Notes_Text"].ToString()))
                writer.WriteLine(" N/A");
            else
                writer.WriteLine("\r\n" + buildRow["Release_Notes_Text"] + "\r\n");

            writer.Write("Promoted By: {0} on {1}\r\n", buildRow["Current_PromotedBy_Name"], buildRow["Current_Promoted_Date"]);
            writer.WriteLine("Promotion Notes: " + buildRow["Current_Promotion_Comments_Text"].CoalesceStr("N/A"));
            writer.WriteLine("Executed: " + buildRow["Current_ExecutionStart_Date"]);
        }
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            var template = new Template(NUtil.GetHtmlEmailTemplate("ReleaseDeployedTemplate.html"));
            template.Process((DataContext)context.Data, writer);
        }

        public override string ToString()
        {
            string applicationName = "any application";

            // A zero or negative id keeps the "any application" wording and skips the database
            // lookup.
            if (this.ApplicationId > 0)
                applicationName = StoredProcs.Applications_GetApplication(this.ApplicationId).ExecuteDataRow()["Application_Name"].ToString();

            return "Sends an email whenever a release is deployed for " + applicationName;
        }

        /// <summary>
        /// Only build promotion completions are subscribed, and EventOccured decides which of them
        /// count as deployments.
        /// </summary>
        public override EventType[] Events
        {
            get { return new[] { EventTypes.Build_Promotion_Completed }; }
        }
    }
}
