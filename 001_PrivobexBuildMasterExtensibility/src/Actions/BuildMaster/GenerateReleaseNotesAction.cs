/*
 * Builds an HTML release notes file for the current release and writes it through the agent to the
 * target directory. Execute loads the release, its deployables, the build execution, the issues
 * and the notes, then passes them to BuildHtmlBody. BuildHtmlBody renders a details table and,
 * depending on the persisted flags, an issue table and a notes table. The result replaces the
 * [[MainContent]] placeholder in an embedded HTML template. GetActionDescription summarizes the
 * same flags as text for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    /// <summary>
    /// Action that creates an HTML document from the current release notes and issues, including release information
    /// and details of the build execution that deployed the release.
    /// </summary>
    [DisplayName("Generate Release Notes File")]
    [Description("Generates an HTML file containing the BuildMaster release notes and/or issues from the application's issue tracking provider.")]
    [CustomEditor(typeof(GenerateReleaseNotesActionEditor))]
    [Tag("releases")]
    [Tag("buildmaster")]
    [Tag("issue-tracking")]
    public sealed class GenerateReleaseNotesAction : AgentBasedActionBase
    {
        /// <summary>
        /// Gets or sets the file name of the release notes document to create.
        /// </summary>
        [Persistent]
        public string FileName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to include release notes in the release notes document.
        /// </summary>
        [Persistent]
        public bool IncludeReleaseNotes { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to include a summary of issues in the release notes document.
        /// </summary>
        [Persistent]
        public bool IncludeIssueSummary { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to include issue descriptions in the release notes document.
        /// </summary>
        [Persistent]
        public bool IncludeIssueDescriptions { get; set; }
        /// <summary>
        /// Raw stylesheet text that BuildHtmlBody writes unencoded inside a style element at the
        /// top of the body; it is skipped when null or whitespace.
        /// </summary>
        [Persistent]
        public string CustomCss { get; set; }
        /// <summary>
        /// When true, only issues whose Closed_Indicator is set are kept; when false, every issue
        /// returned for the release is kept.
        /// </summary>
        [Persistent]
        public bool ClosedIssuesOnly { get; set; }

        protected override void Execute()
        {
            this.LogInformation("Generating release notes document...");

            // The slim release row supplies Release_Id, which the deployables and notes queries
            // both need, so it is loaded first.
            var release = DB.Releases_GetReleaseSlim(this.Context.ApplicationId, this.Context.ReleaseNumber);
            var deployables = DB.Releases_GetReleaseDeployables(this.Context.ApplicationId, release.Release_Id);
            var execution = DB.Builds_GetExecution(this.Context.ExecutionId);
            // The filter passes every issue when ClosedIssuesOnly is false, because the left
            // operand is then true; ToList materializes the result so BuildHtmlBody can read
            // Count.
            var issues = new DB.Context(false).Issues_GetIssues(this.Context.ApplicationId, this.Context.ReleaseNumber, null)
                .Where(i => !this.ClosedIssuesOnly || i.Closed_Indicator).ToList();
            var notes = DB.Releases_GetReleaseNotes(release.Release_Id, null);

            string htmlBody = this.BuildHtmlBody(release, execution, deployables, issues, notes);

            this.LogDebug("Applying template to release notes document...");

            // The template is an embedded resource whose name is resolved relative to this type's
            // namespace.
            using (var templateStream = typeof(GenerateReleaseNotesAction).Assembly.GetManifestResourceStream(typeof(GenerateReleaseNotesAction), "GenerateReleaseNotesActionTemplate.html"))
            using (var reader = new StreamReader(templateStream))
            {
                // The template is read in full and its single [[MainContent]] marker is swapped
                // for the generated body.
                htmlBody = reader.ReadToEnd().Replace("[[MainContent]]", htmlBody);
            }

            // The path is combined and the file written by the agent's file service, so the file
            // lands on the agent's machine.
            var fileOps = this.Context.Agent.GetService<IFileOperationsExecuter>();
            var fullPath = fileOps.CombinePath(this.Context.TargetDirectory, this.FileName);

            this.LogDebug("Writing to " + fullPath + "...");
            FileOperationsExecuter.WriteAllText(fileOps, fullPath, htmlBody);

            this.LogInformation("Release notes document generated.");
        }

        /// <summary>
        /// Writes everything into a StringWriter and returns its text once the writer is flushed.
        /// Tables are written only when their flag is set, so with no flags set the output holds
        /// the optional style block, the heading and the details table.
        /// </summary>
        private string BuildHtmlBody(Tables.Releases_Slim release, Tables.BuildExecutions_Extended execution, IList<Tables.ReleaseDeployables_Extended> deployables, IList<Tables.Issues_Extended> issues, IList<Tables.ReleaseNotes_Extended> notes)
        {
            using (var sw = new StringWriter())
            using (var writer = new SlimHtmlTextWriter(sw))
            {
                if (!string.IsNullOrWhiteSpace(this.CustomCss))
                {
                    writer.WriteStartTag("style");
                    writer.WriteAttribute("type", "text/css");
                    writer.Write(this.CustomCss);
                    writer.WriteEndTag();
                }

                writer.WriteStartTag("h1");
                writer.WriteEncodedText(release.Application_Name + " " + release.Release_Name);
                writer.WriteEndTag();

                writer.WriteStartTag("table");
                writer.WriteAttribute("class", "styled-table");

                // The "even" and "odd" arguments alternate the row CSS classes. Each value is
                // HTML-encoded here because WriteDetailRow writes its content without encoding.
                WriteDetailRow(writer, "even", "Package", System.Net.WebUtility.HtmlEncode(execution.Build_Number));
                WriteDetailRow(writer, "odd", "Deployment Started", System.Net.WebUtility.HtmlEncode(WUtil.FormatUtcDateTime(execution.ExecutionStart_Date) + " to " + execution.PipelineStage_Name));
                WriteDetailRow(writer, "even", "Pipeline", System.Net.WebUtility.HtmlEncode(execution.Pipeline_Name));
                // Each deployable name is encoded by GetDeployableName, and the names are joined
                // with literal line breaks. The row is left out when the release has no
                // deployables.
                if (deployables.Any())
                    WriteDetailRow(writer, "odd", "Deployables", string.Join("<br />", deployables.Select(GetDeployableName)));

                writer.WriteEndTag();

                if (this.IncludeIssueSummary)
                {
                    writer.WriteStartTag("table");
                    writer.WriteAttribute("class", "styled-table");

                    writer.WriteStartTag("tr");
                    writer.WriteStartTag("th");
                    writer.Write("Issues");
                    writer.WriteEndTag();
                    writer.WriteEndTag();

                    foreach (var issue in issues)
                    {
                        writer.WriteStartTag("tr");
                        writer.WriteStartTag("td");
                        // The tracker's own ID is shown when present; otherwise the numeric
                        // Issue_Id is used.
                        writer.WriteEncodedText(issue.IssueTracker_IssueId_Text ?? issue.Issue_Id.ToString());
                        writer.Write(" - ");
                        writer.WriteEncodedText(issue.Title_Text);
                        writer.Write(" (");
                        // Status comes from the tracker when the issue has a tracker ID; otherwise
                        // it falls back to Closed_Indicator. For example, a local issue 42 titled
                        // "Crash" that is closed renders as "42 - Crash (Closed)".
                        writer.WriteEncodedText(issue.IssueTracker_IssueId_Text != null ? issue.IssueTracker_IssueStatus_Text : (issue.Closed_Indicator ? "Closed" : "Open"));
                        writer.Write(")");

                        // Descriptions are only written inside the summary table, so
                        // IncludeIssueDescriptions has no effect unless IncludeIssueSummary is
                        // also set.
                        if (this.IncludeIssueDescriptions)
                        {
                            writer.Write("<br />");
                            writer.WriteEncodedText(issue.Description_Text);
                        }

                        writer.WriteEndTag();
                        writer.WriteEndTag();
                    }

                    // When the list is empty, one placeholder row is written so the table still
                    // has a body under its header.
                    if (issues.Count == 0)
                    {
                        writer.WriteStartTag("tr");
                        writer.WriteStartTag("td");
                        writer.WriteEncodedText("There are no issues to display for this release.");
                        writer.WriteEndTag();
                        writer.WriteEndTag();
                    }

                    writer.WriteEndTag();
                }

                if (this.IncludeReleaseNotes)
                {
                    writer.WriteStartTag("table");
                    writer.WriteAttribute("class", "styled-table");

                    writer.WriteStartTag("tr");
                    writer.WriteStartTag("th");
                    writer.Write("Notes");
                    writer.WriteEndTag();
                    writer.WriteEndTag();

                    foreach (var note in notes)
                    {
                        writer.WriteStartTag("tr");
                        writer.WriteStartTag("td");
                        // Each note row has two cells: the note sequence, then the author in bold
                        // followed by the text and a line naming who last edited it and when.
                        writer.Write(note.ReleaseNote_Sequence);
                        writer.WriteEndTag();

                        writer.WriteStartTag("td");
                        writer.WriteStartTag("b");
                        writer.WriteEncodedText(note.CreatedBy_User_Name);
                        writer.Write(": ");
                        writer.WriteEndTag();
                        writer.WriteEncodedText(note.Notes_Text);
                        writer.Write("<br />Last edited ");
                        writer.WriteEncodedText(WUtil.FormatFriendlyUserActionTime(note.ModifiedBy_User_Name, note.ModifiedOn_Date));
                        writer.WriteEndTag();
                        writer.WriteEndTag();
                    }

                    // Same empty-list placeholder as the issue table.
                    if (notes.Count == 0)
                    {
                        writer.WriteStartTag("tr");
                        writer.WriteStartTag("td");
                        writer.WriteEncodedText("There are no release notes to display for this release.");
                        writer.WriteEndTag();
                        writer.WriteEndTag();
                    }

                    writer.WriteEndTag();
                }

                writer.Flush();
                return sw.ToString();
            }
        }
        /// <summary>
        /// A deployable borrowed from another application is prefixed with that application's name,
        /// as in "OtherApp::Web". The whole result is encoded, so it can be joined with raw markup.
        /// </summary>
        private static string GetDeployableName(Tables.ReleaseDeployables_Extended d)
        {
            if (d.Referenced_Application_Id == null)
                return System.Net.WebUtility.HtmlEncode(d.Deployable_Name);
            else
                return System.Net.WebUtility.HtmlEncode(d.Referenced_Application_Name + "::" + d.Deployable_Name);
        }
        /// <summary>
        /// Writes a two-cell row: the title is encoded, while the content is cast to string and
        /// written as-is. Callers must encode any user values before passing them.
        /// </summary>
        private static void WriteDetailRow(SlimHtmlTextWriter writer, string cssClass, string title, LiteralHtml content)
        {
            writer.WriteStartTag("tr");
            writer.WriteAttribute("class", cssClass);

            writer.WriteStartTag("td");
            writer.WriteEncodedText(title);
            writer.WriteEndTag();

            writer.WriteStartTag("td");
            writer.Write((string)content);
            writer.WriteEndTag();

            writer.WriteEndTag();
        }
        /// <summary>
        /// Reads the embedded PNG from the assembly that defines EventListenerBase, copies it into
        /// memory and returns it as a base64 data URI for use as an img src.
        /// </summary>
        private string GetBuildMasterLogoImgSrc()
        {
            using (var stream = typeof(EventListenerBase).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Resources.BuildMasterHeaderLogo.png"))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                var b64 = Convert.ToBase64String(ms.ToArray());
                return "data:image/png;base64," + b64;
            }
        }

        /// <summary>
        /// Returns a description about the current instance of the action.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            // Composes the summary from the flags. For example, summary on, closed-only on and
            // notes on gives "include closed issues and release notes". The closed word and the
            // issue word appear only when summary or descriptions are on, and "and" only when
            // notes are also on.
            return new ExtendedRichDescription(
                new RichDescription("Generate Release Notes File ", new Hilite(this.FileName)),
                new RichDescription(
                    "include ",
                    (this.IncludeIssueSummary || this.IncludeIssueDescriptions) && this.ClosedIssuesOnly ? "closed " : "",
                    this.IncludeIssueSummary || this.IncludeIssueDescriptions ? "issues" : "",
                    (this.IncludeIssueSummary || this.IncludeIssueDescriptions) && this.IncludeReleaseNotes ? " and " : "",
                    this.IncludeReleaseNotes ? "release notes" : ""
                )
            );
        }
    }
}
