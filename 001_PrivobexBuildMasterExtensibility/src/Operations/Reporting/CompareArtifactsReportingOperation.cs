/*
 * Builds an HTML report of how one named artifact differs from an earlier one. It chooses the
 * earlier release and build by Scope and locates both artifact files. It extracts them into a
 * temporary directory on the local server, compares the two trees, and stores the sorted changed
 * and removed paths as an HTML output of the execution. Modified paths appear as information
 * blocks; deleted files and directories appear as error blocks. A missing earlier build, release
 * or artifact ends the operation with a log entry.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Operations.Reporting;

/// <summary>
/// The operation of the legacy Attach Artifacts Comparison Report action: compares the current build's artifact with that
/// of the previous build of the release, or of the last deployed release, and attaches the changed and deleted paths to the
/// execution as an HTML report.
/// </summary>
[DisplayName("Attach Artifacts Comparison Report")]
[Description("Shows the files/directories in an artifact that have changed since the last build or release.")]
[ScriptAlias("Compare-Artifacts")]
[DefaultProperty(nameof(ArtifactName))]
[Tag("reports")]
public sealed class CompareArtifactsReportingOperation : ExecuteOperation
{
    [ScriptAlias("Artifact")]
    [DisplayName("Artifact name")]
    public string ArtifactName { get; set; }

    [ScriptAlias("Name")]
    [DisplayName("Report name")]
    public string OutputName { get; set; }

    /// <summary>
    /// Only Build and Release are handled; any other value throws InvalidOperationException when
    /// the operation runs.
    /// </summary>
    [ScriptAlias("Scope")]
    [DisplayName("Compare with the previous")]
    public ArtifactComparisonScope Scope { get; set; }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
        new(new RichDescription("Attach Artifact Comparison Report"), new RichDescription("comparing ", new Hilite(config[nameof(ArtifactName)]), " to the previous ", new Hilite(config[nameof(Scope)])));

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var bm = (IGenericBuildMasterContext)context;
        string previousRelease, previousBuild;
        if (this.Scope == ArtifactComparisonScope.Build)
        {
            // Index 1 is taken as the previous build, relying on the order DB.Builds_GetBuilds
            // returns. With fewer than two builds, the operation logs and returns.
            var builds = DB.Builds_GetBuilds(bm.ApplicationId, bm.ReleaseNumber, null, null).ToList();
            if (builds.Count < 2)
            {
                this.LogInformation("There must be at least 2 builds for the current release in order to report the file differences within the artifacts.");
                return;
            }
            (previousRelease, previousBuild) = (bm.ReleaseNumber, builds[1].Build_Number);
        }
        else if (this.Scope == ArtifactComparisonScope.Release)
        {
            // Asks for at most one deployed release of the application and compares against that
            // release's furthest build.
            var lastRelease = DB.Releases_GetReleases(bm.ApplicationId, ReleaseStatus.Deployed, null, null, 1).FirstOrDefault();
            if (lastRelease == null)
            {
                this.LogInformation("There must be at least 1 previously deployed release in order to report the file differences within the artifacts.");
                return;
            }
            (previousRelease, previousBuild) = (lastRelease.Release_Number, lastRelease.Furthest_Build_Number);
        }
        else
        {
            throw new InvalidOperationException("The scope of this report must be set to either \"build\" or \"release\".");
        }

        var currentPath = this.GetArtifactPath(bm.ApplicationId.GetValueOrDefault(), bm.ReleaseNumber, bm.BuildNumber);
        var previousPath = this.GetArtifactPath(bm.ApplicationId.GetValueOrDefault(), previousRelease, previousBuild);
        this.LogDebug($"Comparing artifact from Release {bm.ReleaseNumber} Build {bm.BuildNumber} to Release {previousRelease} Build {previousBuild}...");
        // GetArtifactPath has already logged a warning for whichever path is missing, so this
        // returns without another message.
        if (currentPath == null || previousPath == null)
            return;

        // The artifacts are extracted on this machine, in the execution's temporary directory of the legacy layout.
        var localOps = BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();
        // Aggregate folds the three segments onto the base working directory with CombinePath. For
        // example, base W, execution 12 and deployable 3 give W/_E12/_D3/TMP; a null DeployableId
        // contributes _D0.
        var tempDir = new[] { "_E" + bm.ExecutionId, "_D" + bm.DeployableId.GetValueOrDefault(), "TMP" }.Aggregate(await localOps.GetBaseWorkingDirectoryAsync(), localOps.CombinePath);
        var currentExtractPath = Path.Combine(tempDir, "_CURR_ARTIFACT");
        var previousExtractPath = Path.Combine(tempDir, "_PREV_ARTIFACT");
        ZipFile.ExtractToDirectory(currentPath, currentExtractPath);
        ZipFile.ExtractToDirectory(previousPath, previousExtractPath);

        var modifiedFiles = new List<string>();
        var deletedFiles = new List<string>();
        var deletedDirectories = new List<string>();
        // The list passed fourth collects results this report discards. Only modified files from
        // the current tree and deleted files and directories from the previous tree are shown.
        Util.Files.Comparison.CompareDirectories(
            Util.Files.GetDirectoryEntry(currentExtractPath, out _, true),
            Util.Files.GetDirectoryEntry(previousExtractPath, out _, true),
            modifiedFiles, new List<string>(), deletedFiles, deletedDirectories);

        // Removes the extraction root so each entry reads as a path inside the artifact; for
        // example, C:\T\_CURR_ARTIFACT\bin\a.dll becomes \bin\a.dll. Paths without that prefix are
        // kept whole.
        static IEnumerable<string> relative(IEnumerable<string> paths, string root) => paths.Select(p => p.StartsWith(root) ? p.Remove(0, root.Length) : p);
        // The SortedDictionary orders the rows by path. Add throws ArgumentException on a repeated
        // key.
        var entries = new SortedDictionary<string, InfoBlockType>();
        foreach (var path in relative(modifiedFiles, currentExtractPath))
            entries.Add(path, InfoBlockType.Information);
        foreach (var path in relative(deletedFiles.Concat(deletedDirectories), previousExtractPath))
            entries.Add(path, InfoBlockType.Error);
        // An empty comparison still yields a report, with a single placeholder row.
        if (entries.Count == 0)
            entries.Add("There are no items to display.", InfoBlockType.Information);

        var html = new StringWriter();
        html.WriteLine(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">");
        using (var writer = new SlimHtmlTextWriter(html))
        {
            writer.Write($"<html><head><title>{this.OutputName}</title><link rel=\"Stylesheet\" href=\"/Resources/StyleSheets/Common.css\"></link><link rel=\"Stylesheet\" href=\"/Resources/StyleSheets/Layout.css\"></link></head>");
            writer.Write("<body><table class=\"styled-table\" cellspacing=\"0\" border=\"1\" rules=\"all\" style=\"border-width: 1px; border-style: solid; border-collapse: collapse;\"><tbody>");
            // Row classes alternate, starting with odd.
            bool even = false;
            foreach (var entry in entries)
            {
                writer.Write("<tr class=\"" + (even ? "even" : "odd") + "\"><td>");
                new InfoBlock(entry.Key) { BlockType = entry.Value, Solid = false }.WriteHtml(writer);
                writer.Write("</td></tr>");
                even = !even;
            }
            writer.Write("</tbody></table></body></html>");
        }

        // The page is stored under OutputName as UTF-8 bytes.
        DB.BuildOutputs_AddOutput(bm.ExecutionId, this.OutputName, Encoding.UTF8.GetBytes(html.ToString()), BuildReportOutputTypes.Html);
        this.LogInformation($"Report \"{this.OutputName}\" saved.");
    }

    /// <summary>
    /// Returns the artifact's full path only if a file exists there. A missing artifact record
    /// gives a null path, which File.Exists reports as false, so both cases log a warning and
    /// return null.
    /// </summary>
    private string GetArtifactPath(int applicationId, string releaseNumber, string buildNumber)
    {
        var path = Artifact.GetArtifact(applicationId, releaseNumber, buildNumber, this.ArtifactName)?.FullPath;
        this.LogDebug("Attempting to search for artifact at path: " + path);
        if (File.Exists(path))
            return path;
        this.LogWarning($"A previous {this.Scope.ToString().ToLower()}'s artifact could not be found, therefore the comparison report could not be generated.");
        return null;
    }
}
