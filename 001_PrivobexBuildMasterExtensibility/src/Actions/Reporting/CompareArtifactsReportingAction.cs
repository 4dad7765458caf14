/*
 * Attaches an HTML report to the current execution that lists which files changed or were deleted
 * between two zipped build artifacts. Execute picks the comparison partner from Scope: either the
 * previous build of the same release, or the most recently deployed release at its furthest build.
 * GetArtifactPath resolves each artifact file from the artifact library. CompareArtifacts unzips
 * both archives into fixed folders under a per-deployable temp directory and diffs the two trees.
 * BuildHtml renders the sorted results as a table, which is stored as a build output under
 * OutputName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.UI;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    /// <summary>
    /// Compares the artifact for the current build to the artifact for last build.
    /// </summary>
    [DisplayName("Attach Artifacts Comparison Report")]
    [Description("Shows the files/directories in an artifact that have changed since the last build or release.")]
    [CustomEditor(typeof(CompareArtifactsReportingActionEditor))]
    [Tag("reports")]
    [Tag("artifacts")]
    public sealed class CompareArtifactsReportingAction : ActionBase
    {
        /// <summary>
        /// Scope values written by the editor's radio list. Execute and GetActionDescription
        /// compare them case-insensitively, so "build" and "BUILD" also match.
        /// </summary>
        public const string BuildScope = "Build";
        public const string ReleaseScope = "Release";

        /// <summary>
        /// Name under which the generated HTML is saved as a build output; it is also written into
        /// the page title.
        /// </summary>
        [Persistent]
        public string OutputName { get; set; }

        [Persistent]
        public string Scope { get; set; }

        /// <summary>
        /// Name of the artifact looked up for both the current and the previous build or release.
        /// </summary>
        [Persistent]
        public string ArtifactName { get; set; }

        /// <summary>
        /// Returns a friendly description of this Action.
        /// </summary>
        /// <returns>A structured description for use in the build system.</returns>
        public override ExtendedRichDescription GetActionDescription()
        {
            // Any Scope other than Build, including an unrecognised one, is described as comparing
            // to the previous deployed release.
            return new ExtendedRichDescription(
                new RichDescription("Attach Artifact Comparison Report"),
                new RichDescription(
                    "comparing ",
                    new Hilite(this.ArtifactName),
                    " to the artifact for ",
                    new Hilite(this.Scope.Equals(BuildScope, StringComparison.OrdinalIgnoreCase) ? "the previous build" : "the previous deployed release")
                )
            );
        }

        protected override void Execute()
        {
            // Scope must be non-null, because Equals is called on it directly. A value matching
            // neither constant stops the action with InvalidOperationException, and nothing is
            // extracted or saved.
            if (this.Scope.Equals(BuildScope, StringComparison.OrdinalIgnoreCase))
            {
                this.CompareLastBuild();
            }
            else if (this.Scope.Equals(ReleaseScope, StringComparison.OrdinalIgnoreCase))
            {
                this.CompareLastRelease();
            }
            else
            {
                throw new InvalidOperationException("The scope of this report must be set to either \"build\" or \"release\".");
            }
        }

        private void CompareLastBuild()
        {
            // Both builds come from the current release and application; the two null filters
            // leave the query otherwise unrestricted.
            var previousBuilds = DB.Builds_GetBuilds(this.Context.ApplicationId, this.Context.ReleaseNumber, null, null).ToList();
            if (previousBuilds.Count < 2)
            {
                this.LogInformation("There must be at least 2 builds for the current release in order to report the file differences within the artifacts.");
                return;
            }

            // Index 1 is taken as the previous build, so this relies on the order Builds_GetBuilds
            // returns. With only one build there is nothing to compare, and the method returns
            // above without a report.
            var prevBuildNumber = previousBuilds[1].Build_Number;

            var buildArtifactPath =
                this.GetArtifactPath(
                    this.Context.ApplicationId,
                    this.Context.ReleaseNumber,
                    this.Context.BuildNumber,
                    this.Context.DeployableId.GetValueOrDefault()
                );
            var prevBuildArtifactPath =
                this.GetArtifactPath(
                    this.Context.ApplicationId,
                    this.Context.ReleaseNumber,
                    prevBuildNumber,
                    this.Context.DeployableId.GetValueOrDefault()
                );

            this.LogDebug("Comparing artifact from Release {0} Build {1} to Release {0} Build {2}...", this.Context.ReleaseNumber, this.Context.BuildNumber, prevBuildNumber);


            // Either path may be null if its artifact file was missing; CompareArtifacts then
            // returns without producing a report.
            this.CompareArtifacts(buildArtifactPath, prevBuildArtifactPath);
        }

        private void CompareLastRelease()
        {
            // Only releases with Deployed status are requested, with a final argument of 1.
            // FirstOrDefault makes an empty result null rather than an exception.
            var lastReleases = DB.Releases_GetReleases(this.Context.ApplicationId, ReleaseStatus.Deployed, null, null, 1);
            var lastRelease = lastReleases.FirstOrDefault();
            if (lastRelease == null)
            {
                this.LogInformation("There must be at least 1 previously deployed release in order to report the file differences within the artifacts.");
                return;
            }

            var relArtifactPath =
                this.GetArtifactPath(
                    this.Context.ApplicationId,
                    this.Context.ReleaseNumber,
                    this.Context.BuildNumber,
                    this.Context.DeployableId.GetValueOrDefault()
                );
            var prevRelArtifactPath =
                this.GetArtifactPath(
                    this.Context.ApplicationId,
                    lastRelease.Release_Number,
                    lastRelease.Furthest_Build_Number,
                    this.Context.DeployableId.GetValueOrDefault()
                );

            this.LogDebug("Comparing artifact from Release {0} Build {1} to Release {2} Build {3}...", this.Context.ReleaseNumber, this.Context.BuildNumber, lastRelease.Release_Number, lastRelease.Furthest_Build_Number);

            this.CompareArtifacts(relArtifactPath, prevRelArtifactPath);
        }

        private string CreateTempDirectory()
        {
            // The directory layout is computed through a local agent's path rules, but the folder
            // itself is created with System.IO on this machine.
            var executer = BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();

            var execBaseDir = executer.GetLegacyExecutionBaseDirectory(this.Context);
            // Builds <base>\_D<deployableId>\TMP, for example ..\_D7\TMP; with no deployable it
            // becomes _D0.
            var deployableDir = executer.CombinePath(execBaseDir, "_D" + this.Context.DeployableId.GetValueOrDefault());
            var tempDir = executer.CombinePath(deployableDir, "TMP");

            // Directory.CreateDirectory does nothing if the folder already exists, so repeated
            // runs reuse the same TMP folder.
            Directory.CreateDirectory(tempDir); // CreateDirectory: SHOULD NOT REFERENCE AGENT

            return tempDir;
        }

        private void CompareArtifacts(string currentArtifactPath, string prevArtifactPath)
        {
            // A null path means GetArtifactPath already logged a warning. The method returns
            // quietly: no temp folder is created and no output is saved.
            if (currentArtifactPath == null || prevArtifactPath == null)
                return;

            var tempDir = this.CreateTempDirectory();
            // Fixed names under a per-deployable TMP folder; ExtractToDirectory throws if a file
            // it would write already exists, so leftovers from an earlier run are removed first.
            var currentExtractPath = Path.Combine(tempDir, "_CURR_ARTIFACT");
            var prevExtractPath = Path.Combine(tempDir, "_PREV_ARTIFACT");
            if (Directory.Exists(currentExtractPath))
                Directory.Delete(currentExtractPath, true);
            if (Directory.Exists(prevExtractPath))
                Directory.Delete(prevExtractPath, true);

            this.LogDebug("Extracting current artifact to: {0}", currentExtractPath);

            // The current artifact is extracted first; any failure during either extraction
            // propagates out of the action before the report is built.
            ZipFile.ExtractToDirectory(currentArtifactPath, currentExtractPath);

            this.LogDebug("Extracting previous artifact to: {0}", prevExtractPath);

            ZipFile.ExtractToDirectory(prevArtifactPath, prevExtractPath);

            var modifiedFiles = new List<string>();
            var modifiedDirectories = new List<string>();
            var deletedFiles = new List<string>();
            var deletedDirectories = new List<string>();

            Exception[] currentErrors;
            Exception[] prevErrors;
            // The current tree is passed first and the previous one second. The fourth list
            // argument is a throwaway, so only the modified-file, deleted-file and
            // deleted-directory lists are filled here.
            Privobex.Util.Files.Comparison.CompareDirectories(
                Privobex.Util.Files.GetDirectoryEntry(currentExtractPath, out currentErrors, true),
                Privobex.Util.Files.GetDirectoryEntry(prevExtractPath, out prevErrors, true),
                modifiedFiles, new List<string>(), deletedFiles, deletedDirectories);

            // Modified entries are made relative to the current extraction and deleted entries to
            // the previous one, because deleted items exist only in the previous tree.
            var html = this.BuildHtml(
                            this.RelativePaths(modifiedFiles, currentExtractPath),
                            this.RelativePaths(modifiedDirectories, currentExtractPath),
                            this.RelativePaths(deletedFiles, prevExtractPath),
                            this.RelativePaths(deletedDirectories, prevExtractPath)
            );

            this.LogDebug("Saving report to database in HTML format...");

            // The HTML is stored as UTF-8 bytes against the current execution, tagged as an HTML
            // report.
            DB.BuildOutputs_AddOutput(this.Context.ExecutionId, this.OutputName, Encoding.UTF8.GetBytes(html), BuildReportOutputTypes.Html);

            this.LogInformation("Report \"{0}\" saved.", this.OutputName);
        }

        /// <summary>
        /// Collects every path into one SortedDictionary so the table lists them in key order
        /// whatever their category. Modified paths are marked Information and deleted paths Error.
        /// Add throws ArgumentException if the same relative path appears in more than one list.
        /// </summary>
        private string BuildHtml(string[] relativeModifiedFiles, string[] relativeModifiedDirectories, string[] relativeDeletedFiles, string[] relativeDeletedDirectories)
        {
            var entries = new SortedDictionary<string, InfoBlockType>();

            foreach (var file in relativeModifiedFiles)
            {
                entries.Add(file, InfoBlockType.Information);
            }

            foreach (var directory in relativeModifiedDirectories)
            {
                entries.Add(directory, InfoBlockType.Information);
            }

            foreach (var file in relativeDeletedFiles)
            {
                entries.Add(file, InfoBlockType.Error);
            }

            foreach (var directory in relativeDeletedDirectories)
            {
                entries.Add(directory, InfoBlockType.Error);
            }

            using (var stringWriter = new StringWriter())
            {
                using (var rawWriter = new HtmlTextWriter(stringWriter))
                {
                    using (var writer = new SlimHtmlTextWriter(rawWriter))
                    {
                        // The doctype is written through the raw writer because SlimHtmlTextWriter
                        // is used only for elements and attributes.
                        rawWriter.WriteLine(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">");

                        writer.WriteStartTag("html");

                            writer.WriteStartTag("head");

                            writer.WriteStartTag("title");
                            writer.Write(this.OutputName);
                            writer.WriteEndTag();

                            writer.WriteStartTag("link");
                            writer.WriteAttribute("rel", "Stylesheet");
                            // The stylesheet links are root-relative, so they resolve against
                            // whichever host serves the report page.
                            writer.WriteAttribute("href", "/Resources/StyleSheets/Common.css");
                            writer.WriteEndTag();

                            writer.WriteStartTag("link");
                            writer.WriteAttribute("rel", "Stylesheet");
                            writer.WriteAttribute("href", "/Resources/StyleSheets/Layout.css");
                            writer.WriteEndTag();

                            writer.WriteEndTag(); // head

                            writer.WriteStartTag("body");


                                writer.WriteStartTag("table");
                                writer.WriteAttribute("class", "styled-table");
                                writer.WriteAttribute("cellspacing", "0");
                                writer.WriteAttribute("border", "1");
                                writer.WriteAttribute("rules", "all");
                                writer.WriteAttribute("style", "border-width: 1px; border-style: solid; border-collapse: collapse;");

                                    writer.WriteStartTag("tbody");

                                    // An empty comparison still yields a one-row table containing
                                    // this message, styled as Information.
                                    if (entries.Count == 0)
                                    {
                                        entries.Add("There are no items to display.", InfoBlockType.Information);
                                    }

                                    // Row classes alternate starting with "odd": the rows get odd,
                                    // even, odd, and so on.
                                    var rowEvenness = false;
                                    foreach (var entry in entries)
                                    {
                                        writer.Write("<tr class=\"" + (rowEvenness ? "even" : "odd") + "\"><td>");

                                        // Each entry becomes a non-solid InfoBlock whose type,
                                        // Information or Error, marks the path as modified or
                                        // deleted.
                                        var infoBlock = new InfoBlock(entry.Key)
                                        {
                                            BlockType = entry.Value,
                                            Solid = false
                                        };

                                        infoBlock.WriteHtml(writer);

                                        writer.Write("</td></tr>");

                                        rowEvenness = !rowEvenness;
                                    }

                                    writer.WriteEndTag(); // tbody
                                writer.WriteEndTag(); // table

                            writer.WriteEndTag();// body

                        writer.WriteEndTag(); // html

                        // Flush pushes anything buffered in the writer chain into the StringWriter
                        // before its text is read.
                        writer.Flush();

                        return stringWriter.ToString();
                    }
                }           
            }
        }

        /// <summary>
        /// Removes the root prefix, keeping the leading separator. For example, root
        /// C:\T\_CURR_ARTIFACT and path C:\T\_CURR_ARTIFACT\bin\a.dll give \bin\a.dll. Paths that
        /// do not start with the root pass through unchanged.
        /// </summary>
        private string[] RelativePaths(IEnumerable<string> absolutePaths, string rootPath)
        {
            var relativePaths = new List<string>();

            foreach (var abs in absolutePaths)
            {
                if (abs.StartsWith(rootPath))
                {
                    relativePaths.Add(abs.Remove(0, rootPath.Length));
                }
                else
                {
                    relativePaths.Add(abs);
                }
            }

            return relativePaths.ToArray();
        }

        private string GetArtifactPath(int applicationId, string releaseNumber, string buildNumber, int deployableId)
        {
            // The artifact's file in the artifact library, where Create Build Artifact stores it.
            var artifactDirPath = Privobex.BuildMaster.Artifacts.Artifact.GetArtifact(applicationId, releaseNumber, buildNumber, this.ArtifactName)?.FullPath;

            this.LogDebug("Attempting to search for artifact at path: {0}", artifactDirPath);

            if (!File.Exists(artifactDirPath))
            {
                // The same warning is logged whether the missing artifact is the current or the
                // previous one. The null return makes CompareArtifacts skip the report.
                this.LogWarning("A previous {0}'s artifact could not be found, therefore the comparison report could not be generated.", this.Scope.ToLower());
                return null;
            }

            return artifactDirPath;
        }
    }
}
