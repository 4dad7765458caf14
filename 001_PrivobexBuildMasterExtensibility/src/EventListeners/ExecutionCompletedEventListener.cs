/*
 * Emails a notice when a deployment execution finishes, built from the execution, build,
 * application, environment and release deployables read from the database. EventOccurred decides
 * whether to send and works out whether the owner may see debug entries. It then hands the
 * execution to a LogFormatter, whose scoped implementation loads the log scopes and entries once.
 * From these it renders the failing scopes into the text and HTML bodies and writes an indented
 * full log for the attachment. GetCustomDescription produces the one-line summary shown for a
 * configured listener.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.EventListeners;

/// <summary>
/// Sends an email notification for deployments.
/// </summary>
[DisplayName("Email Notification: Deployment Execution Completed")]
[Description("Sends an email when a deployment execution has completed or has been canceled.")]
[EventListenerProperties(RequiresManageAllPrivileges = false)]
[CustomEditor(typeof(ExecutionCompletedEventListenerEditor))]
public sealed class ExecutionCompletedEventListener : EmailEventListenerBase<ExecutionCompleteEvent>
{
    /// <summary>
    /// With no initializer this starts as Always, the enum's zero value, so a new listener attaches
    /// the log unless this is changed.
    /// </summary>
    [Persistent]
    [DisplayName("Attach log")]
    public LogAttachmentOptions AttachLog { get; set; }

    /// <summary>
    /// When false, only executions whose status is Error produce any mail.
    /// </summary>
    [Persistent]
    [DisplayName("Notify on success")]
    public bool NotifyOnSuccess { get; set; }

    /// <summary>
    /// Controls only the failing-scope details; the status, title and deployables lines are always
    /// in both bodies.
    /// </summary>
    [Persistent]
    [DisplayName("Include execution log in email body")]
    public bool IncludeActionLogInEmailBody { get; set; } = true;

    public override RichDescription GetCustomDescription()
    {
        var r = new RichDescription("Send an email to ");

        // With no addresses set, it falls back to the owner's name, or to generic wording when
        // there is no owner; three addresses give "Send an email to 3 users".
        var emails = this.EmailAddresses?.Length > 0 ? this.EmailAddresses : new[] { this.OwnerUsername ?? "the owner of the event listener" };

        if (emails.Length == 1)
            r.AppendContent(emails[0]);
        else
            r.AppendContent(emails.Length, " users");

        r.AppendContent(" when a build execution has ");
        // Says "completed" when successes are notified, since failures are mailed in either case,
        // and "failed" otherwise.
        if (this.NotifyOnSuccess)
            r.AppendContent("completed");
        else
            r.AppendContent("failed");

        if (this.AttachLog != LogAttachmentOptions.Never)
        {
            r.AppendContent(" and attach the execution log");
            if (this.AttachLog == LogAttachmentOptions.OnlyOnFailure)
                r.AppendContent(" if the execution failed");
        }

        return r;
    }

    /// <summary>
    /// Mails a deployment's outcome (failures always, successes when NotifyOnSuccess), with the log of its failed scopes in
    /// the body when IncludeActionLogInEmailBody and the full log attached as AttachLog says; debug entries only for an
    /// owner with the Execution_Debug privilege (or with no owner), and nothing for an owner the user directory lacks.
    /// </summary>
    public override void EventOccurred(ExecutionCompleteEvent eventDetails)
    {
        var execution = DB.Builds_GetPipelineStageTargetExecution(eventDetails.ExecutionId);
        // An unknown execution id ends the handler without mail.
        if (execution == null)
            return;

        // Only the Error status counts as failed; every other status code is treated as not failed
        // for both the notify check and the OnlyOnFailure attachment check.
        bool failed = execution.ExecutionStatus_Code == Data.Domains.ExecutionStatus.Error;
        if (!failed && !this.NotifyOnSuccess)
            return;

        var build = DB.Builds_GetBuildById(execution.Build_Id);
        // Stays true when the listener has no owner, so debug entries are then included.
        bool canViewDebug = true;
        if (!string.IsNullOrEmpty(this.OwnerUsername))
        {
            var owner = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId).TryGetUser(this.OwnerUsername);
            if (owner == null)
                return;
            // The Execution_Debug check is scoped to the build's application and the execution's
            // environment.
            canViewDebug = TaskChecker.Create(CoreExConfig.UserDirectoryId).IsAuthorizedForTask(owner, SecuredTask.Execution_Debug, null, build.Application_Id, execution.Environment_Id, null);
        }

        var formatter = LogFormatter.Create(execution, canViewDebug);
        // Takes the first extended row's name; a null name interpolates as empty, giving a title
        // ending in "()".
        var environmentName = DB.Environments_GetEnvironment(execution.Environment_Id).Environments_Extended.FirstOrDefault()?.Environment_Name;
        // For example, application App, release 1.2, build 5, stage Deploy and environment Test
        // give "App 1.2 Build 5 to Deploy (Test)".
        var title = $"{ApplicationCache.GetApplication(build.Application_Id)?.Application_Name} {build.Release_Number} Build {build.Build_Number} to {execution.PipelineStage_Name} ({environmentName})";
        var status = Data.Domains.ExecutionStatus.GetName(execution.ExecutionStatus_Code);
        var deployables = "Deployables: " + FormatReleaseDeployables(DB.Releases_GetReleaseDeployables(build.Application_Id, build.Release_Id), "none");

        var text = new StringWriter();
        text.WriteLine($"Execution {status}: {title}");
        text.WriteLine(deployables);
        var html = new StringWriter();
        // The status, title and deployables are HTML-encoded here; the formatter encodes its own
        // text as it writes.
        html.Write($"<h3>Execution {HttpUtility.HtmlEncode(status)}</h3><h4>{HttpUtility.HtmlEncode(title)}</h4><p>{HttpUtility.HtmlEncode(deployables)}</p>");
        if (this.IncludeActionLogInEmailBody)
        {
            text.WriteLine();
            // The text body gets a blank line before the details; both bodies get no details when
            // no entry reached Error level.
            formatter.BuildTextBody(text);
            formatter.BuildHtmlBody(html);
        }

        var attachments = new List<Attachment>();
        // OnlyOnFailure attaches the log only when failed is true, and Never skips this block
        // entirely.
        if (this.AttachLog == LogAttachmentOptions.Always || (this.AttachLog == LogAttachmentOptions.OnlyOnFailure && failed))
        {
            var log = new StringWriter();
            formatter.WriteFullLog(log);
            attachments.Add(Attachment.CreateAttachmentFromString(log.ToString(), "executionlog.txt"));
        }

        // The subject is the title followed by the status name, such as "App 1.2 Build 5 to Deploy
        // (Test) Error".
        this.SendMail(this.Recipients, title + " " + status, text.ToString(), html.ToString(), attachments.ToArray());
    }

    /// <summary>
    /// Joins deployables with ", ", adding "-release" when a referenced release is set and " (from
    /// name)" when the reference points to another application. For example, Web referencing
    /// release 2.0 of Core gives "Web-2.0 (from Core)". An empty list returns noneDefault.
    /// </summary>
    private static string FormatReleaseDeployables(IList<Privobex.BuildMaster.Data.Tables.ReleaseDeployables_Extended> releaseDeployables, string noneDefault)
    {
        if (releaseDeployables.Count == 0)
            return noneDefault;

        var sb = new StringBuilder();

        bool firstDeployable = true;
        foreach (var d in releaseDeployables)
        {
            if (!firstDeployable)
                sb.Append(", ");
            else
                firstDeployable = false;

            sb.Append(d.Deployable_Name);
            if (d.Referenced_Release_Number != null)
                sb.AppendFormat("-{0}", d.Referenced_Release_Number);

            // GetValueOrDefault is reached only after the null check, so it compares against the
            // real referenced id.
            if (d.Referenced_Application_Id != null && d.Application_Id != d.Referenced_Application_Id.GetValueOrDefault())
                sb.AppendFormat(" (from {0})", d.Referenced_Application_Name);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The private constructor limits subclasses to nested types; Create loads the execution's log
    /// scopes and always returns the scoped variant.
    /// </summary>
    private abstract class LogFormatter
    {
        private readonly Privobex.BuildMaster.Data.Tables.PipelineStageTargetExecutions_Extended execution;
        private readonly bool canViewDebug;

        private LogFormatter(Privobex.BuildMaster.Data.Tables.PipelineStageTargetExecutions_Extended execution, bool canViewDebug)
        {
            this.execution = execution;
            this.canViewDebug = canViewDebug;
        }

        public static LogFormatter Create(Privobex.BuildMaster.Data.Tables.PipelineStageTargetExecutions_Extended execution, bool canViewDebug)
        {
            var groups = Privobex.BuildMaster.Data.DB.Executions_GetExecutionLogScopes(executionId: execution.Execution_Id);
            return new ScopedLogFormatter(execution, canViewDebug, groups);
        }

        public abstract void BuildHtmlBody(TextWriter writer);
        public abstract void BuildTextBody(TextWriter writer);
        public abstract void WriteFullLog(TextWriter writer);

        private sealed class ScopedLogFormatter : LogFormatter
        {
            /// <summary>
            /// Scopes keyed and ordered by Scope_Sequence.
            /// </summary>
            private SortedList<int, Privobex.BuildMaster.Data.Tables.ScopedExecutionLogs> scopes;
            /// <summary>
            /// Log entries grouped by the scope they belong to; a scope with no entries yields an
            /// empty group.
            /// </summary>
            private ILookup<int, Privobex.BuildMaster.Data.Tables.ScopedExecutionLogEntries> entries;
            /// <summary>
            /// Sequences of the scopes holding at least one entry at Error level or above, in the
            /// order of each scope's first such entry.
            /// </summary>
            private List<int> errorScopes;

            public ScopedLogFormatter(
                Privobex.BuildMaster.Data.Tables.PipelineStageTargetExecutions_Extended execution,
                bool canViewDebug,
                IList<Privobex.BuildMaster.Data.Tables.ScopedExecutionLogs> scopes)
                : base(execution, canViewDebug)
            {
                this.scopes = new SortedList<int, Privobex.BuildMaster.Data.Tables.ScopedExecutionLogs>();
                foreach (var g in scopes)
                {
                    // Indexer assignment means a repeated sequence keeps the last scope instead of
                    // throwing as Add would.
                    this.scopes[g.Scope_Sequence] = g;
                }

                var entries = Privobex.BuildMaster.Data.DB.Executions_GetLogEntries(
                    execution.Execution_Id,
                    null,
                    null,
                    (YNIndicator)canViewDebug);
                // For example, error entries in sequence order from scopes 3, 1 and 3 give
                // errorScopes [3, 1].
                this.errorScopes = entries.Where(e => e.LogEntry_Level >= (int)MessageLevel.Error).OrderBy(e => e.LogEntry_Sequence).Select(e => e.Scope_Sequence).Distinct().ToList();
                this.entries = entries.ToLookup(e => e.Scope_Sequence);
            }

            public override void BuildHtmlBody(TextWriter writer)
            {
                if (this.errorScopes.Count == 0)
                    return;

                // Writes one centered table per failing scope, with a "Failure Details" header and
                // then the scope name in bold. Every entry of that scope follows, not just its
                // errors, each coloured by level.
                using (var w = new SlimHtmlTextWriter(writer, topMargin: 0))
                {
                    foreach (var scopeId in this.errorScopes)
                    {
                        var scope = this.scopes[scopeId];

                        w.WriteStartTag("table");
                        w.WriteAttribute("class", "styled-table");
                        w.WriteAttribute("cellpadding", "0");
                        w.WriteAttribute("cellspacing", "0");
                        w.WriteAttribute("border", "0");
                        w.WriteAttribute("align", "center");

                        w.WriteStartTag("tr");
                        w.WriteAttribute("class", "top-left top-right");
                        w.WriteStartTag("th");
                        w.WriteEncodedText("Failure Details");
                        w.WriteEndTag();
                        w.WriteEndTag();

                        w.WriteStartTag("tr");
                        w.WriteAttribute("class", "odd");
                        w.WriteStartTag("td");
                        w.WriteAttribute("class", "bottom-left bottom-right");

                        w.WriteStartTag("b");
                        w.WriteEncodedText(PrivobexLib.UTF8Encoding.GetString(scope.Scope_Name));
                        w.WriteEndTag();

                        var itemEntries = this.entries[scope.Scope_Sequence].OrderBy(e => e.LogEntry_Sequence).ToList();
                        w.Write("<br/>");

                        foreach (var entry in itemEntries)
                        {
                            w.WriteStartTag("div");
                            w.WriteAttribute(
                                "style",
                                "color:" + ((AH.ISwitch<string>)AH.Switch<MessageLevel, string>((MessageLevel)entry.LogEntry_Level)
                                    .Case(MessageLevel.Debug, "#bbbbbb")
                                    .Case(MessageLevel.Information, "#333333")
                                    .Case(MessageLevel.Warning, "#FF9E28")
                                    .Case(MessageLevel.Error, "#D81731")
                                    .Default("#333333"))
                                    .End()
                            );
                            w.WriteEncodedText(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
                            w.WriteEndTag();
                        }

                        // Closes td, tr and table, in that order.
                        w.WriteEndTag();
                        w.WriteEndTag();
                        w.WriteEndTag();
                    }
                }
            }
            public override void BuildTextBody(TextWriter writer)
            {
                if (this.errorScopes.Count == 0)
                    return;

                // Each failing scope name is wrapped in double asterisks, its entries follow
                // tab-indented in sequence order, and a blank line ends the scope.
                foreach (var scopeId in this.errorScopes)
                {
                    var scope = this.scopes[scopeId];
                    writer.WriteLine("**" + PrivobexLib.UTF8Encoding.GetString(scope.Scope_Name) + "**");

                    var itemEntries = this.entries[scope.Scope_Sequence].OrderBy(e => e.LogEntry_Sequence).ToList();
                    if (itemEntries.Count > 0)
                    {
                        foreach (var entry in itemEntries)
                        {
                            writer.WriteLine("\t" + PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
                        }
                    }

                    writer.WriteLine();
                }
            }

            public override void WriteFullLog(TextWriter writer)
            {
                // Roots are scopes with no parent; they come out in Scope_Sequence order because
                // SortedList values follow key order.
                foreach (var scope in this.scopes.Values.Where(s => s.Parent_Scope_Sequence == null))
                {
                    this.WriteLogScope(writer, scope, 0);
                }
            }

            /// <summary>
            /// Recurses depth-first: the scope name at the current indent, its entries one tab
            /// deeper in loaded order, then its children by sequence, then a blank line. For
            /// example, root A with child B gives "**A**", "\t…", "\t**B**", "\t\t…".
            /// </summary>
            private void WriteLogScope(TextWriter writer, Privobex.BuildMaster.Data.Tables.ScopedExecutionLogs scope, int level)
            {
                writer.Write(new string('\t', level));
                writer.WriteLine("**" + PrivobexLib.UTF8Encoding.GetString(scope.Scope_Name) + "**");

                var scopeEntries = this.entries[scope.Scope_Sequence];
                foreach (var entry in scopeEntries)
                {
                    writer.Write(new string('\t', level + 1));
                    writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
                }

                foreach (var childScope in this.scopes.Values.Where(s => s.Parent_Scope_Sequence == scope.Scope_Sequence).OrderBy(s => s.Scope_Sequence))
                {
                    this.WriteLogScope(writer, childScope, level + 1);
                }

                writer.WriteLine();
            }
        }
    }

    public enum LogAttachmentOptions
    {
        Always,
        Never,
        OnlyOnFailure
    }
}
