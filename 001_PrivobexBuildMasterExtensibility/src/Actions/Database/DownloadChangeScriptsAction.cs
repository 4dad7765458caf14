/*
 * Saves the text of database change scripts stored in BuildMaster as .sql files on the agent.
 * Execute fetches the scripts for the current release, or for all releases when AllReleases is
 * set. Each script is written to TargetDirectory/<release number>/<script name>.sql, with
 * characters invalid in file names replaced by dashes. Paths already produced in this run get
 * dashes appended until they are unique. All file access goes through the agent's
 * IFileOperationsExecuter, and cancellation or timeout is checked after each file.
 */
using Privobex.Agents;
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using System.IO;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Export Database Change Scripts")]
    [Description("Saves Database Change Scripts stored in BuildMaster to to disk.")]
    [CustomEditor(typeof(DownloadChangeScriptsActionEditor))]
    [Tag("databases"), Tag("change-scripts")]
    public sealed class DownloadChangeScriptsAction : AgentBasedActionBase
    {
        /// <summary>
        /// When true, the query receives a null release number instead of the current one, so
        /// scripts from every release are exported.
        /// </summary>
        [Persistent]
        public bool AllReleases { get; set; }

        /// <summary>
        /// Adds a debug entry per script and per target path.
        /// </summary>
        [Persistent]
        public bool LogVerbose { get; set; }

        /// <summary>
        /// Encoding name for Encoding.GetEncoding; null or empty means UTF-8, and an unrecognised
        /// name makes GetEncoding throw before any file is written.
        /// </summary>
        [Persistent]
        public string TextEncoding { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Export Database Change Scripts"),
                new RichDescription("for ", this.AllReleases ? "all releases" : "the current release", " to ", new DirectoryHilite(this.OverriddenTargetDirectory))
            );
        }

        protected override void Execute()
        {
            //obtain all change scripts for this application (or release)
            var changeScripts = DB.DatabaseChangeScripts_GetChangeScripts(this.Context.ApplicationId, this.AllReleases ? null : this.Context.ReleaseNumber)
                .ToList();

            //ensure scripts are present primarily for the "no op" case
            if (!changeScripts.Any())
            {
                this.LogInformation("No change scripts to download.");
                return;
            }

            var encoding = string.IsNullOrEmpty(this.TextEncoding) ? Encoding.UTF8 : Encoding.GetEncoding(this.TextEncoding);

            //generate regex of invalid filesystem chars
            string invalidCharsRegex = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]";

            //track all generated file names to avoid duplicates
            var generatedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            //define the executer for the target server
            var executer = this.Context.Agent.GetService<IFileOperationsExecuter>();

            // The list is already materialised, so this count does not query the database again.
            this.LogInformation($"Exporting {changeScripts.Count()} change scripts...");

            foreach (var script in changeScripts)
            {
                if (this.LogVerbose)
                    this.LogDebug($"Exporting {script.Script_Name}...");

                // Each release gets its own subdirectory, for example release "1.0/2" is written
                // under "1.0-2", because '/' is an invalid file name character.
                var releasePath = executer.CombinePath(
                    base.Context.TargetDirectory,
                    Regex.Replace(script.Release_Number, invalidCharsRegex, "-")
                );
                // Script names are cleaned the same way and given a ".sql" suffix, so "a/b"
                // becomes "a-b.sql".
                var filePath = executer.CombinePath(
                    releasePath,
                    Regex.Replace(script.Script_Name, invalidCharsRegex, "-") + ".sql"
                );

                //if the file already exists, append a dash and re-test
                while (generatedFileNames.Contains(filePath))
                {
                    // For example, two scripts named "Init" in release "1.0" both map to
                    // ".../1.0/Init.sql". The second becomes "Init.sql-" because the dash is
                    // appended after the extension. The set ignores case, so "init" and "Init"
                    // also collide. Only paths from this run are tracked.
                    filePath += "-";
                }
                generatedFileNames.Add(filePath);

                if (this.LogVerbose)
                    this.LogDebug($"Saving to {filePath}...");

                //ensure parent release subdirectory exists
                FileOperationsExecuter.CreateDirectory(executer, releasePath);

                // FileMode.Create truncates a file that already exists from an earlier export.
                using (var file = FileOperationsExecuter.OpenFile(executer, filePath, FileMode.Create, FileAccess.Write))
                using (var writer = new StreamWriter(file, encoding))
                {
                    writer.Write(script.Script_Text);
                }

                // Checked after each write, so a cancellation leaves the files already exported on
                // disk.
                this.ThrowIfCanceledOrTimeoutExpired();
            }

            this.LogInformation("Change scripts exported.");
        }
    }
}
