/*
 * Emails a summary of a build execution when it completes, after EventOccured decides whether this
 * notifier applies. EventOccured loads the execution log through one stored procedure and returns
 * early for canceled runs, for other applications or environments, and for successes when
 * NotifyOnSuccess is off. It then caches the execution, the latest failed action, that action's
 * group and its visible log entries in instance fields. BuildSubject, BuildTextBody, BuildHtmlBody
 * and SendMailMessage read those fields without reloading, so EventOccured must run first on the
 * same instance. SendMailMessage can also attach a plain-text log of every plan, nested plans
 * included, which WriteFullLog builds from a fresh query.
 */
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web.UI;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.StoredProcedures;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.BuildMaster.Events;
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    /// <summary>
    /// Registers the notifier under a display name and description, and binds
    /// ExecutionCompletedNotifier's settings to ExecutionCompletedNotifierEditor.
    /// </summary>
    [NotifierProperties("Execution Completed", "Emails information after a build execution is completed.")]
    [CustomEditor(typeof(ExecutionCompletedNotifierEditor))]
    public sealed class ExecutionCompletedNotifier : ApplicationEmailNotifierBase
    {
        #region Persisted Properties

        /// <summary>
        /// When false, successful executions send no email; failed and other non-canceled outcomes
        /// still do.
        /// </summary>
        [Persistent]
        public bool NotifyOnSuccess { get; set; }

        /// <summary>
        /// Chooses when SendMailMessage adds executionlog.txt; the enum's default value is Always.
        /// </summary>
        [Persistent]
        public LogAttachmentOptions AttachLog { get; set; }

        #endregion

        /// <summary>
        /// Subscribes to both cancel and complete events, but EventOccured drops canceled
        /// executions after loading them, so only completions reach the email.
        /// </summary>
        public override EventType[] Events
        {
            get
            {
                return new[]
                {
                    EventTypes.Execution_Canceled,
                    EventTypes.Execution_Complete
                };
            }
        }

        /// <summary>
        /// Row for the current execution, set by EventOccured and read by every message-building
        /// override.
        /// </summary>
        private BuildExecutions_Extended execution;
        /// <summary>
        /// Action group holding failedAction, matched on plan id and group sequence; only set when
        /// a failed action exists.
        /// </summary>
        private BuildExecution_DeploymentPlanActionGroups failedActionGroup;
        /// <summary>
        /// Failed action with the latest start date, or null when no action has Failed status.
        /// </summary>
        private BuildExecution_ActionGroupActions failedAction;
        /// <summary>
        /// Log lines of failedAction, ordered by sequence; when canViewDebug is false, entries
        /// below level 10 are removed.
        /// </summary>
        private List<BuildExecution_ActionGroupActionLogEntries> failedActionLogEntries;
        /// <summary>
        /// True when there is no owner user or the owner may view Execution_Debug; it gates
        /// debug-level log lines in the body and the attachment.
        /// </summary>
        private bool canViewDebug;
        /// <summary>
        /// Filters the event and gathers the data the message hooks need, then hands off to the
        /// base class; every early return means no email.
        /// </summary>
        public override void EventOccured(NotificationContext context)
        {
            // The execution id comes from the event details as a boxed int; a missing or non-int
            // detail makes this cast throw.
            int buildExecutionId = (int)context.GetDetail(EventTypes.Execution_Complete.EventDetails.Execution_Id);

            var data = StoredProcs
                .Builds_GetExecutionLog(buildExecutionId, null, null, null)
                .Execute();

            // First throws if the stored procedure returns no execution row for this id.
            this.execution = data.BuildExecutions_Extended.First();

            if (this.execution.ExecutionStatus_Name == ExecutionStatus.Canceled)
                return;

            // ApplicationId and EnvironmentId only filter when the matching All flag is off;
            // ToString shows the value 0 as "any".
            if (!this.AllApplications && this.execution.Application_Id != this.ApplicationId)
                return;

            if (!this.AllEnvironments && this.execution.Environment_Id != this.EnvironmentId)
                return;

            if (!this.NotifyOnSuccess && this.execution.ExecutionStatus_Name == ExecutionStatus.Succeeded)
                return;

            // An owning user must exist in the configured user directory, or the message is
            // skipped and a debug line is logged.
            if (!string.IsNullOrEmpty(context.OwnerUserName))
            {
                var ownerUser = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId).TryGetUser(context.OwnerUserName);
                if (ownerUser == null)
                {
                    Logger.Debug("Attempted to send Execution Completed notifier to user \"{0}\", but the user was not found in the current directory ({1}).", context.OwnerUserName, CoreExConfig.UserDirectoryId);
                    return;
                }
                else
                {
                    // The check is scoped to the execution's application and environment, so debug
                    // rights elsewhere do not count.
                    if (TaskChecker.Create(CoreExConfig.UserDirectoryId).IsAuthorizedForTask(ownerUser, SecuredTask.Execution_Debug, null, this.execution.Application_Id, this.execution.Environment_Id, null))
                    {
                        this.canViewDebug = true;
                    }
                }
            }
            else
            {
                // With no owner user, debug output is shown.
                this.canViewDebug = true;
            }

            // Ordering by start date descending before FirstOrDefault picks the failed action that
            // started last, e.g. the final retry when an earlier attempt also failed.
            this.failedAction = data.BuildExecution_ActionGroupActions
                .OrderByDescending(a => a.ExecutionStarted_Date)
                .FirstOrDefault(a => a.ExecutionStatus_Name == ExecutionStatus.Failed);

            if (this.failedAction != null)
            {
                // First throws if no group row shares the failed action's plan id and group
                // sequence.
                this.failedActionGroup = data.BuildExecution_DeploymentPlanActionGroups.First(
                    g => g.BuildExecution_DeploymentPlan_Id == this.failedAction.BuildExecution_DeploymentPlan_Id
                        && g.Original_DeploymentPlanActionGroup_Sequence == this.failedAction.Original_DeploymentPlanActionGroup_Sequence
                    );

                // Level 10 is the lowest non-debug level under the thresholds used in
                // WriteFullLog, so without debug rights only INFO and above remain.
                this.failedActionLogEntries = data.BuildExecution_ActionGroupActionLogEntries
                    .Where(e => e.BuildExecution_ActionGroupAction_Id == this.failedAction.BuildExecution_ActionGroupAction_Id)
                    .Where(e => this.canViewDebug || e.LogEntry_Level >= 10)
                    .OrderBy(e => e.LogEntry_Sequence)
                    .ToList();
            }

            // Runs only after the fields above are set, since message building reads them.
            base.EventOccured(context);
        }

        /// <summary>
        /// Builds a one-line summary of the notifier's settings; lookup failures fall back to the
        /// raw id instead of throwing.
        /// </summary>
        public override string ToString()
        {
            string addresses = this.EmailAddresses;
            // Longer address lists are cut to 25 characters: a 40-character list keeps its first
            // 22 characters plus "...".
            if (addresses != null && addresses.Length > 25)
                addresses = addresses.Substring(0, 22) + "...";

            string appname;
            try
            {
                // An id of 0 is shown as "any application" with no database call.
                if (this.ApplicationId == 0)
                    appname = "any application";
                else
                    appname = StoredProcs.Applications_GetApplication(this.ApplicationId)
                        .ExecuteDataRow()["Application_Name"].ToString();
            }
            catch
            {
                // Any exception from the lookup, such as a deleted application, yields a label
                // like "(App #7)".
                appname = string.Format("(App #{0})", this.ApplicationId);
            }

            string envname;

            try
            {
                if (this.EnvironmentId == 0)
                    envname = "any environment";
                else
                    envname = StoredProcs.Environments_GetEnvironment(this.EnvironmentId)
                        .ExecuteDataRow()["Environment_Name"].ToString();
            }
            catch
            {
                envname = string.Format("(Env #{0})", this.EnvironmentId);
            }

            // The last word reflects only NotifyOnSuccess: "completed" when successes notify too,
            // otherwise "failed".
            return string.Format(
                "Notify {0} that an execution for {1} in {2} has {3}.",
                addresses,
                appname,
                envname,
                this.NotifyOnSuccess ? "completed" : "failed"
            );
        }

        /// <summary>
        /// Gives a subject such as "MyApp 1.2 Build 15 to Production Failed", using the status name
        /// stored on the execution row.
        /// </summary>
        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            writer.Write(
                "{0} {1} Build {2} to {3} {4}",
                this.execution.Application_Name,
                this.execution.Release_Name,
                this.execution.Build_Number,
                this.execution.Environment_Name,
                this.execution.ExecutionStatus_Name
            );
        }
        /// <summary>
        /// The plain-text body puts failure details first, and only for Failed executions, then
        /// always writes the timing block.
        /// </summary>
        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            if (this.execution.ExecutionStatus_Name == ExecutionStatus.Failed)
            {
                writer.WriteLine("** Execution Failed **");
                // A failed execution can have no failed action row, so this placeholder keeps the
                // failure block.
                if (this.failedAction == null)
                {
                    writer.WriteLine("(failed at unknown step)");
                }
                else
                {
                    // Names the action by its original sequence and its group by name (or
                    // "untitled") and sequence.
                    writer.WriteLine(
                        "Action #{0} in {1} ({2})",
                        this.failedAction.Original_Action_Sequence,
                        this.failedActionGroup.Original_DeploymentPlanActionGroup_Name ?? "untitled",
                        this.failedActionGroup.Original_DeploymentPlanActionGroup_Sequence
                    );
                    writer.WriteLine(this.failedAction.ExecutionAction_Description);

                    if (this.failedActionLogEntries != null)
                    {
                        foreach (var entry in this.failedActionLogEntries)
                        {
                            // The level is cast to MessageLevel and upper-cased; "{0,5}"
                            // right-aligns it to at least five characters, and longer names such
                            // as INFORMATION are not cut.
                            writer.WriteLine("{0,5}: {1}", ((MessageLevel)(entry.LogEntry_Level)).ToString().ToUpperInvariant(), entry.LogEntry_Text);
                        }
                    }
                }
            }

            writer.WriteLine("** Execution Details **");

            writer.WriteLine("Execution initiated: {0}", WUtil.FormatFriendlyUserActionTime(execution.CreatedBy_User_Name, execution.CreatedOn_Date, DateTimeFormat.Default));
            writer.WriteLine("Promoted: {0} to {1} by {2}", WUtil.FormatUtcDateTime(execution.Promoted_Date, DateTimeFormat.Default), execution.Environment_Name, execution.PromotedBy_Name);
            writer.WriteLine("Started: {0}", WUtil.FormatUtcDateTime(execution.ExecutionStart_Date, DateTimeFormat.Default));
            // The end date may be null while an execution is unfinished; "N/A" is used when the
            // formatter returns null.
            writer.WriteLine("Ended: {0}", WUtil.FormatUtcDateTime(execution.ExecutionEnded_Date, DateTimeFormat.Default) ?? "N/A");
            // An unfinished execution's duration is measured up to the current UTC time.
            writer.WriteLine("Duration: {0}", (execution.ExecutionEnded_Date ?? DateTime.UtcNow) - execution.ExecutionStart_Date);
        }
        /// <summary>
        /// Writes the HTML body inside a template embedded as a resource beside this type,
        /// splitting it at the [[MainContent]] marker into header and footer.
        /// </summary>
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            string header;
            string footer;
            using (var resStream = typeof(ExecutionCompletedNotifier).Assembly.GetManifestResourceStream(typeof(ExecutionCompletedNotifier).Namespace + ".TemplateBase.html"))
            using (var resReader = new StreamReader(resStream))
            {
                var htmlTemplate = resReader.ReadToEnd();
                // If the marker is missing, IndexOf returns -1 and Substring throws, so the
                // template must contain it.
                header = htmlTemplate.Substring(0, htmlTemplate.IndexOf("[[MainContent]]"));
                // The footer starts right after the marker, so the marker itself is never written.
                footer = htmlTemplate.Substring(header.Length + "[[MainContent]]".Length);
            }

            writer.Write(header);

            // Wraps the same writer so generated markup lands between header and footer.
            var htmlWriter = new HtmlTextWriter(writer);

            // A style added here applies to the next begin tag, the H3, making success green and
            // failure red; other statuses keep the default color.
            if (this.execution.ExecutionStatus_Name == ExecutionStatus.Succeeded)
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Color, "#009900");
            else if (this.execution.ExecutionStatus_Name == ExecutionStatus.Failed)
                htmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Color, "#990000");

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.H3);
            // ExecutionStatus.GetName turns the status code into a display name, while the table
            // row below shows the raw status value.
            htmlWriter.WriteEncodedText("Execution " + ExecutionStatus.GetName(this.execution.ExecutionStatus_Name));
            htmlWriter.RenderEndTag();

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.H4);
            htmlWriter.WriteEncodedText(string.Format(
                "{0} {1} Build {2} to {3}",
                this.execution.Application_Name,
                this.execution.Release_Name,
                this.execution.Build_Number,
                this.execution.Environment_Name
            ));
            htmlWriter.RenderEndTag();

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "styled-table");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);

            // The header row's class names feed the template's styled-table corner styling.
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "top-left top-right");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Th);
            htmlWriter.WriteEncodedText("Build Execution");
            htmlWriter.RenderEndTag();
            htmlWriter.RenderEndTag();

            // Captured by writeRow so each call flips the row class; the closing row below reads
            // the value after the six data rows, which leaves it at "even".
            bool even = true;
            // Writes one two-cell row with both cells HTML-encoded and the alternating class added
            // before the tr.
            Action<string, string> writeRow = (c1, c2) =>
            {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, even ? "even" : "odd");
                even = !even;

                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                htmlWriter.WriteEncodedText(c1);
                htmlWriter.RenderEndTag();

                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                htmlWriter.WriteEncodedText(c2);
                htmlWriter.RenderEndTag();

                htmlWriter.RenderEndTag();
            };

            writeRow("Status", this.execution.ExecutionStatus_Name);
            writeRow("Initiated", WUtil.FormatFriendlyUserActionTime(execution.CreatedBy_User_Name, execution.CreatedOn_Date, DateTimeFormat.Default));
            writeRow("Promoted", string.Format("{0} to {1} by {2}", WUtil.FormatUtcDateTime(execution.Promoted_Date, DateTimeFormat.Default), execution.Environment_Name, execution.PromotedBy_Name));
            writeRow("Started", WUtil.FormatUtcDateTime(execution.ExecutionStart_Date, DateTimeFormat.Default));
            writeRow("Ended", WUtil.FormatUtcDateTime(execution.ExecutionEnded_Date, DateTimeFormat.Default) ?? "N/A");
            writeRow("Duration", ((execution.ExecutionEnded_Date ?? DateTime.UtcNow) - execution.ExecutionStart_Date).ToString());

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, even ? "even" : "odd");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "bottom-left bottom-right");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            // Written raw, not encoded, so the empty closing cell renders as a non-breaking space.
            htmlWriter.Write("&nbsp;");
            htmlWriter.RenderEndTag();

            htmlWriter.RenderEndTag();

            // Ends the execution table; the failure table is a separate sibling.
            htmlWriter.RenderEndTag();

            // Shown only for failures with a known failed action, because failedActionGroup is
            // only set in that case.
            if (this.execution.ExecutionStatus_Name == ExecutionStatus.Failed && this.failedAction != null)
            {
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "styled-table");
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "top-left top-right");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Th);
                htmlWriter.WriteEncodedText("Failure Details");
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "even");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                htmlWriter.WriteEncodedText(string.Format(
                    "Failed during: Action group {0} (#{1})",
                    this.failedActionGroup.Original_DeploymentPlanActionGroup_Name.CoalesceStr("untitled"),
                    this.failedActionGroup.Original_DeploymentPlanActionGroup_Sequence
                ));
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "odd");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

                htmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "bottom-left bottom-right");
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                htmlWriter.RenderBeginTag(HtmlTextWriterTag.B);
                htmlWriter.WriteEncodedText(string.Format("{0}: {1}", this.failedAction.Original_Action_Sequence, this.failedAction.ExecutionAction_Description));
                htmlWriter.RenderEndTag();

                // The line break and log lines appear only when at least one visible entry exists.
                if (this.failedActionLogEntries != null && this.failedActionLogEntries.Count > 0)
                {
                    htmlWriter.WriteBreak();
                    foreach (var entry in this.failedActionLogEntries)
                    {
                        // Colors each log line by MessageLevel, with grey for debug, dark grey for
                        // information, orange for warnings and red for errors; other levels fall
                        // back to dark grey.
                        htmlWriter.AddStyleAttribute(
                            HtmlTextWriterStyle.Color,
                            Privobex.PrivobexLib.Util.Switch<MessageLevel, string>((MessageLevel)(entry.LogEntry_Level))
                                .Case(MessageLevel.Debug, "#bbbbbb")
                                .Case(MessageLevel.Information, "#333333")
                                .Case(MessageLevel.Warning, "#FF9E28")
                                .Case(MessageLevel.Error, "#D81731")
                                .Default("#333333")
                                .End()
                        );
                        htmlWriter.RenderBeginTag(HtmlTextWriterTag.Div);
                        htmlWriter.WriteEncodedText(entry.LogEntry_Text);
                        htmlWriter.RenderEndTag();
                    }
                }
                // Closes the td, then the row and table, in reverse order of opening.
                htmlWriter.RenderEndTag();

                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
            }

            // Flushing the HtmlTextWriter before writing the footer to the underlying writer keeps
            // the footer after all generated markup.
            htmlWriter.Flush();

            writer.Write(footer);
        }

        /// <summary>
        /// Adds the optional log attachment, then lets the base class send the message.
        /// </summary>
        protected override void SendMailMessage(NotificationContext context, MailMessage message)
        {
            // Never, or OnlyOnFailure on a non-failed execution, skips the attachment.
            if ((this.AttachLog == LogAttachmentOptions.Always) || (this.AttachLog == LogAttachmentOptions.OnlyOnFailure && this.execution.ExecutionStatus_Name == ExecutionStatus.Failed))
            {
                var attachmentStream = new SlimMemoryStream();
                // UTF-8 without a byte-order mark, so the text file starts directly with log
                // content.
                var attachmentWriter = new StreamWriter(attachmentStream, new UTF8Encoding(false));
                WriteFullLog(attachmentWriter);
                attachmentWriter.Flush();
                // Rewinding is required; otherwise the attachment would be read from the end of
                // the stream and be empty.
                attachmentStream.Position = 0;

                message.Attachments.Add(new Attachment(attachmentStream, "executionlog.txt", "text/plain"));
            }

            base.SendMailMessage(context, message);
        }

        /// <summary>
        /// Writes every action group, action and log line of the execution, starting from its
        /// initial plan and descending into nested plans.
        /// </summary>
        private void WriteFullLog(TextWriter writer)
        {
            // With no initial plan, nothing is written and the attachment is an empty file.
            if (execution.Initial_BuildExecution_DeploymentPlan_Id == null)
                return;

            // Queries the log again instead of reusing EventOccured's data, because here all
            // actions and entries are needed, not just the failed one.
            var data = StoredProcs
                .Builds_GetExecutionLog(this.execution.Execution_Id, null, null, null)
                .Execute();

            // A group join keeps every action, including actions with no log entries, each with
            // its entries in sequence order.
            var actionGroupActions = from a in data.BuildExecution_ActionGroupActions
                                     join e in data.BuildExecution_ActionGroupActionLogEntries
                                       on a.BuildExecution_ActionGroupAction_Id equals e.BuildExecution_ActionGroupAction_Id into logs
                                     select new { Action = a, Logs = logs.OrderBy(_e => _e.LogEntry_Sequence) };

            // The anonymous-type keys have the same property names and types, which the composite
            // join needs; actions are ordered by original sequence, then attempt, so retries
            // follow one another.
            var plansAndGroups = from g in data.BuildExecution_DeploymentPlanActionGroups
                                 join a in actionGroupActions
                                   on new { g.BuildExecution_DeploymentPlan_Id, g.Original_DeploymentPlanActionGroup_Sequence } equals new { a.Action.BuildExecution_DeploymentPlan_Id, a.Action.Original_DeploymentPlanActionGroup_Sequence } into actions
                                 select new { Group = g, Actions = from _a in actions orderby _a.Action.Original_Action_Sequence, _a.Action.Attempt_Sequence select _a };

            // Groups by plan id; looking up a plan with no groups gives an empty sequence, so that
            // plan prints nothing.
            var plans = plansAndGroups.ToLookup(g => g.Group.BuildExecution_DeploymentPlan_Id);

            // Declared as null first so the lambda can call itself for nested plans.
            Action<int> logDeploymentPlan = null;
            logDeploymentPlan = planId =>
            {
                foreach (var g in plans[planId].OrderBy(g2 => g2.Group.Original_DeploymentPlanActionGroup_Sequence))
                {
                    writer.WriteLine("** Action Group {0}: {1} **", g.Group.Original_DeploymentPlanActionGroup_Sequence, g.Group.Original_DeploymentPlanActionGroup_Name);
                    foreach (var a in g.Actions)
                    {
                        // Line breaks in the description become spaces, keeping each action header
                        // on one line.
                        writer.WriteLine("  Action {0}: {1}", a.Action.Original_Action_Sequence, System.Text.RegularExpressions.Regex.Replace(a.Action.ExecutionAction_Description ?? string.Empty, @"\r?\n", " "));
                        foreach (var e in a.Logs)
                        {
                            // Uses the same debug filter as the body; thresholds map levels below
                            // 10 to DEBUG, 10–19 to INFO, 20–29 to WARN and 30 or more to ERROR,
                            // e.g. 25 prints " WARN".
                            if (this.canViewDebug || e.LogEntry_Level >= 10)
                                writer.WriteLine("    {0}: {1}",
                                    e.LogEntry_Level < 10 ? "DEBUG"
                                        : e.LogEntry_Level < 20 ? " INFO"
                                        : e.LogEntry_Level < 30 ? " WARN"
                                        : "ERROR",
                                    e.LogEntry_Text
                                );
                        }

                        // A nested plan's groups print right after the action that started it, at
                        // the same indentation.
                        if (a.Action.Nested_BuildExecution_DeploymentPlan_Id != null)
                            logDeploymentPlan(a.Action.Nested_BuildExecution_DeploymentPlan_Id.Value);
                    }
                }
            };

            // The null check at the top makes Value safe here.
            logDeploymentPlan(this.execution.Initial_BuildExecution_DeploymentPlan_Id.Value);
        }

        /// <summary>
        /// Choices for AttachLog, checked in SendMailMessage.
        /// </summary>
        public enum LogAttachmentOptions
        {
            Always = 0,
            Never = 1,
            OnlyOnFailure = 2
        }
    }
}
