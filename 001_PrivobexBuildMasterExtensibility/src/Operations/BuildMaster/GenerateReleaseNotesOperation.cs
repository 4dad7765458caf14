/*
 * Writes an HTML release-notes file to the server in context. ExecuteAsync reads the release, its
 * deployables, the current execution, the release's issues and its release notes. It builds an
 * HTML fragment with a details table, plus issue and note tables when their flags are set. It then
 * places that fragment at the [[MainContent]] marker of an HTML template embedded beside
 * GenerateReleaseNotesAction, and writes the page through the agent's file service to the resolved
 * FileName. The DB lookups assume the release and execution exist.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.BuildMaster;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    /// <summary>
    /// The operation of the legacy Generate Release Notes File action: writes an HTML file (the action's template) with the
    /// release's details, and optionally its issues and release notes, to the server in context.
    /// </summary>
    [DisplayName("Generate Release Notes File")]
    [Description("Generates an HTML file containing the BuildMaster release notes and/or issues from the application's issue tracking provider.")]
    [ScriptAlias("Generate-ReleaseNotes")]
    [DefaultProperty(nameof(FileName))]
    [Tag("releases")]
    public sealed class GenerateReleaseNotesOperation : ExecuteOperation
    {
        [ScriptAlias("FileName")]
        [DisplayName("File name")]
        public string FileName { get; set; }
        /// <summary>
        /// When true, a table of the release's notes is added.
        /// </summary>
        [ScriptAlias("IncludeReleaseNotes")]
        public bool IncludeReleaseNotes { get; set; }
        /// <summary>
        /// When true, a table of the release's issues is added; the descriptions and closed-only
        /// flags affect only that table.
        /// </summary>
        [ScriptAlias("IncludeIssueSummary")]
        public bool IncludeIssueSummary { get; set; }
        [ScriptAlias("IncludeIssueDescriptions")]
        public bool IncludeIssueDescriptions { get; set; }
        [ScriptAlias("ClosedIssuesOnly")]
        public bool ClosedIssuesOnly { get; set; }
        [ScriptAlias("CustomCss")]
        [DisplayName("Custom CSS")]
        public string CustomCss { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription("Generate Release Notes File ", new Hilite(config[nameof(FileName)])));

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation("Generating release notes document...");
            var bm = (IGenericBuildMasterContext)context;
            var release = DB.Releases_GetReleaseSlim(bm.ApplicationId, bm.ReleaseNumber);
            var deployables = DB.Releases_GetReleaseDeployables(bm.ApplicationId, release.Release_Id);
            var execution = DB.Builds_GetExecution(bm.ExecutionId);
            // With ClosedIssuesOnly false, the filter keeps every issue; with it true, only closed
            // issues remain.
            var issues = new DB.Context(false).Issues_GetIssues(bm.ApplicationId, bm.ReleaseNumber, null).Where(i => !this.ClosedIssuesOnly || i.Closed_Indicator).ToList();
            var notes = DB.Releases_GetReleaseNotes(release.Release_Id, null);

            // Local helpers: enc HTML-encodes text. row encodes its title but writes content as
            // given, so callers must encode content themselves, as every call here does.
            static string enc(string text) => WebUtility.HtmlEncode(text);
            static string row(string cssClass, string title, string content) => $"<tr class=\"{cssClass}\"><td>{enc(title)}</td><td>{content}</td></tr>";
            var html = new StringBuilder();
            // CustomCss is inserted verbatim inside a style element.
            if (!string.IsNullOrWhiteSpace(this.CustomCss))
                html.Append("<style type=\"text/css\">").Append(this.CustomCss).Append("</style>");
            // Rows alternate the "even" and "odd" classes by hand; the optional deployables row
            // continues the pattern as "odd".
            html.Append("<h1>").Append(enc(release.Application_Name + " " + release.Release_Name)).Append("</h1><table class=\"styled-table\">")
                .Append(row("even", "Package", enc(execution.Build_Number)))
                .Append(row("odd", "Deployment Started", enc(WUtil.FormatUtcDateTime(execution.ExecutionStart_Date) + " to " + execution.PipelineStage_Name)))
                .Append(row("even", "Pipeline", enc(execution.Pipeline_Name)));
            if (deployables.Any())
                html.Append(row("odd", "Deployables", string.Join("<br />", deployables.Select(d => enc(d.Referenced_Application_Id == null ? d.Deployable_Name : d.Referenced_Application_Name + "::" + d.Deployable_Name)))));
            html.Append("</table>");

            if (this.IncludeIssueSummary)
            {
                html.Append("<table class=\"styled-table\"><tr><th>Issues</th></tr>");
                foreach (var issue in issues)
                {
                    // Issues from an external tracker show their tracker id and tracker status.
                    // Internal issues show Issue_Id with "Closed" or "Open" from Closed_Indicator.
                    // When descriptions are off, Append(null) adds nothing.
                    html.Append("<tr><td>").Append(enc(issue.IssueTracker_IssueId_Text ?? issue.Issue_Id.ToString())).Append(" - ").Append(enc(issue.Title_Text))
                        .Append(" (").Append(enc(issue.IssueTracker_IssueId_Text != null ? issue.IssueTracker_IssueStatus_Text : issue.Closed_Indicator ? "Closed" : "Open")).Append(")")
                        .Append(this.IncludeIssueDescriptions ? "<br />" + enc(issue.Description_Text) : null).Append("</td></tr>");
                }
                // An empty issue list still gets a placeholder row.
                if (issues.Count == 0)
                    html.Append("<tr><td>There are no issues to display for this release.</td></tr>");
                html.Append("</table>");
            }

            if (this.IncludeReleaseNotes)
            {
                html.Append("<table class=\"styled-table\"><tr><th>Notes</th></tr>");
                // The sequence number is numeric, so it is written unencoded; user names and note
                // text are encoded.
                foreach (var note in notes)
                    html.Append($"<tr><td>{note.ReleaseNote_Sequence}</td><td><b>{enc(note.CreatedBy_User_Name)}: </b>{enc(note.Notes_Text)}<br />Last edited {enc(WUtil.FormatFriendlyUserActionTime(note.ModifiedBy_User_Name, note.ModifiedOn_Date))}</td></tr>");
                if (notes.Count == 0)
                    html.Append("<tr><td>There are no release notes to display for this release.</td></tr>");
                html.Append("</table>");
            }

            string document;
            // The template is read from an embedded resource named relative to
            // GenerateReleaseNotesAction's namespace; renaming or moving that type changes where
            // the resource is looked up.
            using (var template = new StreamReader(typeof(GenerateReleaseNotesAction).Assembly.GetManifestResourceStream(typeof(GenerateReleaseNotesAction), "GenerateReleaseNotesActionTemplate.html")))
                document = template.ReadToEnd().Replace("[[MainContent]]", html.ToString());

            var path = context.ResolvePath(this.FileName);
            this.LogDebug("Writing to " + path + "...");
            // The write goes through the agent's file service, so the path is on the server in
            // context, not on the BuildMaster server.
            FileOperationsExecuter.WriteAllText(context.Agent.GetService<IFileOperationsExecuter>(), path, document);
            this.LogInformation("Release notes document generated.");
            return Complete;
        }
    }
}
