/*
 * Builds a directory-comparison report as HTML and submits it as the action's output. Execute
 * sends the "compare" remote command, and ProcessRemoteCommand runs where the directories live.
 * That method reads both directory trees and sorts each file into changed, unchanged or removed.
 * It then renders one table row per entry and returns the page, which Execute passes to
 * SubmitReport. Path1 and Path2 are relative to the source directory unless an overridden target
 * directory switches the action to its legacy source-versus-target comparison.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    /// <summary>
    /// Compares a previous directory (Path1) with a current one (Path2) on the agent and attaches
    /// the changed, removed and optionally unchanged files as a report. Actions saved with an
    /// overridden target directory compare the source directory with the target directory.
    /// </summary>
    [DisplayName("Attach Directory Comparison Report")]
    [Description("Compares two directories and attaches the files that changed between them to the build.")]
    [CustomEditor(typeof(CompareDirectoriesReportingActionEditor))]
    [Tag("reports")]
    public sealed class CompareDirectoriesReportingAction : ReportingActionBase
    {
        /// <summary>
        /// Relative path of the previous directory; it is ignored in legacy mode.
        /// </summary>
        [Persistent]
        public string Path1 { get; set; }
        /// <summary>
        /// Relative path of the current directory; it is ignored in legacy mode.
        /// </summary>
        [Persistent]
        public string Path2 { get; set; }
        /// <summary>
        /// When false, unchanged files are collected but left out of the report.
        /// </summary>
        [Persistent]
        public bool IncludeUnchanged { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Attach ", new Hilite(this.OutputName), " Report"),
                new RichDescription("comparing ", new DirectoryHilite(this.Path1), " to ", new DirectoryHilite(this.Path2))
            );
        }

        protected override void Execute()
        {
            this.SubmitReport(this.ExecuteRemoteCommand("compare"));
        }

        /// <summary>
        /// Runs where the directories live and returns the report as an HTML page.
        /// </summary>
        protected internal override string ProcessRemoteCommand(string name, string[] args)
        {
            // A non-empty OverriddenTargetDirectory selects legacy mode, which compares
            // SourceDirectory with TargetDirectory and ignores Path1 and Path2.
            bool legacy = !string.IsNullOrEmpty(this.OverriddenTargetDirectory);
            Exception[] errors;
            // A null Path1 is combined as an empty string, so the previous directory is then the
            // source directory itself.
            var previous = Util.Files.GetDirectoryEntry(legacy ? this.Context.SourceDirectory : Path.Combine(this.Context.SourceDirectory, this.Path1 ?? string.Empty), out errors, true);
            var current = Util.Files.GetDirectoryEntry(legacy ? this.Context.TargetDirectory : Path.Combine(this.Context.SourceDirectory, this.Path2 ?? string.Empty), out errors, true);
            this.LogInformation("Comparing {0} to {1}...", previous.Path, current.Path);

            var changed = new List<string>();
            var unchanged = new List<string>();
            var removedFiles = new List<string>();
            var removedDirectories = new List<string>();
            // The current tree is passed first and the previous tree second; swapping them would
            // turn additions into removals.
            Util.Files.Comparison.CompareDirectories(current, previous, changed, unchanged, removedFiles, removedDirectories);
            this.LogDebug("{0} files changed, {1} files and directories removed.", changed.Count, removedFiles.Count + removedDirectories.Count);

            // Each path loses its first root-length characters, making it relative: changed and
            // unchanged entries use the current root, and removed ones use the previous root. For
            // example, with a 10-character root, a 16-character path keeps its last 6 characters.
            // The Where on IncludeUnchanged keeps either all unchanged entries or none. Sorting by
            // path interleaves the three states into one list.
            var rows = changed.Select(p => new { Path = p.Substring(current.Path.Length), State = "Changed" })
                .Concat(removedFiles.Concat(removedDirectories).Select(p => new { Path = p.Substring(previous.Path.Length), State = "Removed" }))
                .Concat(unchanged.Where(p => this.IncludeUnchanged).Select(p => new { Path = p.Substring(current.Path.Length), State = "Unchanged" }))
                .OrderBy(r => r.Path)
                .ToList();

            // OutputName and each path are HTML-encoded. State is always one of three fixed words,
            // so it is written raw and, lowercased, becomes the row class, such as "removed".
            var html = new StringBuilder("<html><head><title>" + WebUtility.HtmlEncode(this.OutputName) + "</title></head><body><table>");
            foreach (var row in rows)
                html.Append("<tr class=\"" + row.State.ToLowerInvariant() + "\"><td>" + row.State + "</td><td>" + WebUtility.HtmlEncode(row.Path) + "</td></tr>");
            // An empty comparison still yields a valid page with a placeholder row.
            if (rows.Count == 0)
                html.Append("<tr><td>There are no items to display.</td></tr>");
            return html.Append("</table></body></html>").ToString();
        }
    }
}
