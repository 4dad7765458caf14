/*
 * Drives the host's legacy action and edit verbs against a JSON store written for each test. It
 * checks the effects in three places: files on disk, the saved store, and reports attached to
 * execution 40. The constructor clears the library folders of applications 40 and 41, writes the
 * store with {root} replaced by a per-test folder, and lays out source trees stamped with one
 * fixed time so that size-and-time comparisons are repeatable. Bm adds the Depot 4.0 build 2
 * context before each case's words, and cases rely on their own later options (such as --app Dock)
 * taking effect. Store and Report parse the data file again on every call, so they always see what
 * the last run saved.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy actions on artifacts, reports, issue trackers and source control, and their editors, through bmhost's
/// action and edit verbs. The artifact library, the tracker and the repository (a folder) are the stand-in's.</summary>
public class ServiceActionTests : IDisposable
{
    /// <summary>
    /// Depot (40) has two releases: 3.0 is deployed, with build 390 promoted to Production, and 4.0
    /// holds deployable 41, which references Dock's release 5.0. Dusty (42) uses provider 3, whose
    /// three issue capabilities are off. Providers 1 and 2 are the two tracker kinds; 4 is a folder
    /// provider with labels and 5 is one without. Tracker issues T-1 to T-5 are spread over
    /// releases 4.0, 5.0 and 6.0 with mixed statuses, and issue 1 is the one open built-in issue.
    /// </summary>
    private const string Json = """
    {
      "Applications": [
        { "Application_Id": 40, "Application_Name": "Depot", "Active_Indicator": true, "IssueTracking_Provider_Id": 1, "IssueTracking_AllowBuildMasterIssues_Indicator": true },
        { "Application_Id": 41, "Application_Name": "Dock", "Active_Indicator": true, "IssueTracking_Provider_Id": 2 },
        { "Application_Id": 42, "Application_Name": "Dusty", "Active_Indicator": true, "IssueTracking_Provider_Id": 3 }
      ],
      "Deployables": [ { "Deployable_Id": 40, "Application_Id": 40, "Deployable_Name": "Web" }, { "Deployable_Id": 41, "Application_Id": 41, "Deployable_Name": "Lib" } ],
      "Releases": [ { "Release_Id": 39, "Application_Id": 40, "Release_Number": "3.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Deployed" },
                    { "Release_Id": 40, "Application_Id": 40, "Release_Number": "4.0", "Release_Sequence": 2, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 41, "Application_Id": 41, "Release_Number": "5.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 42, "Application_Id": 42, "Release_Number": "6.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" } ],
      "ReleaseDeployables": [ { "Release_Id": 40, "Deployable_Id": 41, "InclusionType_Code": "R", "Referenced_Application_Id": 41, "Referenced_Release_Number": "5.0" } ],
      "Builds": [ { "Build_Id": 390, "Release_Id": 39, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Deployed" },
                  { "Build_Id": 401, "Release_Id": 40, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 402, "Release_Id": 40, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" },
                  { "Build_Id": 410, "Release_Id": 41, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 420, "Release_Id": 42, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "BuildPromotions": [ { "Build_Id": 390, "PipelineStage_Name": "Production", "PromotionStatus_Name": "Completed" } ],
      "Executions": [ { "Execution_Id": 40, "Build_Id": 402 } ],
      "Providers": [
        { "Provider_Id": 1, "Provider_Name": "Tracker", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.IssueTracking.TableIssueTrackingProvider Assembly='BuildMasterCore'/>" },
        { "Provider_Id": 2, "Provider_Name": "Connection", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.IssueTrackerConnections.TableIssueTrackerConnection Assembly='BuildMasterCore'/>" },
        { "Provider_Id": 3, "Provider_Name": "ReadOnly", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.IssueTracking.TableIssueTrackingProvider Assembly='BuildMasterCore' CanAppendIssueDescriptions='false' CanChangeIssueStatuses='false' CanCloseIssues='false'/>" },
        { "Provider_Id": 4, "Provider_Name": "Repo", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.SourceControl.LabeledFolderSourceControlProvider Assembly='BuildMasterCore' RootPath='{root}/repo'/>" },
        { "Provider_Id": 5, "Provider_Name": "Plain", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.SourceControl.FolderSourceControlProvider Assembly='BuildMasterCore' RootPath='{root}/repo'/>" }
      ],
      "TrackerIssues": [ { "Issue_Id": "T-1", "Release_Number": "4.0", "Status": "Open", "Description_Text": "Bug." },
                         { "Issue_Id": "T-2", "Release_Number": "4.0", "Status": "Resolved", "Description_Text": "Typo." },
                         { "Issue_Id": "T-3", "Release_Number": "5.0", "Status": "Open" },
                         { "Issue_Id": "T-4", "Release_Number": "5.0", "Status": "Resolved" },
                         { "Issue_Id": "T-5", "Release_Number": "6.0", "Status": "Open" } ],
      "Issues": [ { "Issue_Id": 1, "Application_Id": 40, "Release_Number": "4.0", "BuildMasterIssue_Indicator": true, "Closed_Indicator": false } ]
    }
    """;

    /// <summary>
    /// Library folder that artifact paths are checked against; it sits in the temp folder rather
    /// than under root, so the constructor and Dispose wipe folders 40 and 41 to keep one test's
    /// artifacts from satisfying another.
    /// </summary>
    private static readonly string Library = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts");
    /// <summary>
    /// Every file Write creates gets this UTC write time, so a source file and a target file
    /// written with texts of the same length match by size and time.
    /// </summary>
    private static readonly DateTime Time = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and no two
    /// tests or runs share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "bmhost-service-actions-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Path of the store file from HostRun.Data; host runs save their changes to it, which is why
    /// Store and Report read it again each time.
    /// </summary>
    private readonly string data;

    /// <summary>The repository folder (trunk, with a file at its root and one below), and the sources of Depot 4.0 build 2
    /// (wd/SRC) and build 1 (wd1/SRC): a.txt alike in both (same size and time), sub/b.txt only in build 2, gone.txt
    /// only in build 1.</summary>
    public ServiceActionTests()
    {
        // The existence check keeps Directory.Delete from throwing when no earlier run left
        // artifacts behind.
        foreach (var app in new[] { "40", "41" })
        {
            if (Directory.Exists(Path.Combine(Library, app)))
                Directory.Delete(Path.Combine(Library, app), true);
        }
        // The replacement happens before the store is written, so the folder providers' RootPath
        // resolves to this test's repo folder.
        this.data = HostRun.Data(Json.Replace("{root}", this.root));
        // Repository trunk used by the source control actions: one file at its root and one under
        // sub.
        this.Write("repo/trunk/f.txt", "r1");
        this.Write("repo/trunk/sub/g.txt", "r2");
        // wd is Bm's workdir and holds build 2's sources; wd1 holds build 1's. a.txt has the same
        // text and time in both, so only sub/b.txt and gone.txt differ between them.
        this.Write("wd/SRC/a.txt", "one");
        this.Write("wd/SRC/sub/b.txt", "two");
        this.Write("wd1/SRC/a.txt", "one");
        this.Write("wd1/SRC/gone.txt", "old");
    }

    public void Dispose()
    {
        // Removes the test folder recursively, then the shared library folders the test may have
        // filled.
        Directory.Delete(this.root, true);
        foreach (var app in new[] { "40", "41" })
        {
            if (Directory.Exists(Path.Combine(Library, app)))
                Directory.Delete(Path.Combine(Library, app), true);
        }
    }

    /// <summary>
    /// Resolves the path under root, creates any missing folders, writes the text and stamps the
    /// fixed time. Different text of the same length, such as ONE over one, therefore leaves size
    /// and time equal, and the deploy comparison treats the file as unchanged.
    /// </summary>
    private void Write(string path, string text)
    {
        path = Path.Combine(this.root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, Time);
    }

    /// <summary>
    /// Gives (none) for a missing file so that absence and content can be asserted with one
    /// equality.
    /// </summary>
    private string Text(string path) => File.Exists(Path.Combine(this.root, path)) ? File.ReadAllText(Path.Combine(this.root, path)) : "(none)";

    /// <summary>Runs bmhost in execution 40 of Depot 4.0 build 2 (its sources in wd), or with the options given first.</summary>
    private string Bm(params string[] args) => Run(new[] { "--data", this.data, "--workdir", Path.Combine(this.root, "wd"), "--app", "Depot", "--release", "4.0", "--build", "2", "--execution", "40" }
        .Concat(args).Select(a => a.Replace("{root}", this.root)).ToArray());

    /// <summary>
    /// Joins every token the JSONPath selects with a comma and a space, in document order; no match
    /// gives an empty string. For example, $.TrackerIssues[*].Status after closing 4.0's issues
    /// reads Closed, Closed, Open, Resolved, Open.
    /// </summary>
    private string Store(string path) => string.Join(", ", JObject.Parse(File.ReadAllText(this.data)).SelectTokens(path).Select(t => t.ToString()));

    /// <summary>The report of that name attached to execution 40: the page, or the zip's entry names.</summary>
    private string Report(string name)
    {
        // Takes the first output with that name that belongs to execution 40; the ?. turns a store
        // with no BuildOutputs array into (none) instead of an exception.
        var row = JObject.Parse(File.ReadAllText(this.data))["BuildOutputs"]?.FirstOrDefault(r => (string)r["Output_Name"] == name && (int)r["Execution_Id"] == 40);
        if (row == null)
            return "(none)";
        var bytes = (byte[])row["Output_Bytes"];
        // Every type code except Z is read as a page decoded from UTF-8. A Z output is opened as a
        // zip and reduced to its entry names in archive order, which is how the directory report's
        // page-first order is checked.
        if ((string)row["OutputType_Code"] != "Z")
            return Encoding.UTF8.GetString(bytes);
        using var zip = new ZipArchive(new MemoryStream(bytes));
        return string.Join(", ", zip.Entries.Select(e => e.FullName));
    }

    /// <summary>A second deploy writes only what changed (a file of the same size and time stays as the target has it) and
    /// deletes what the artifact lacks.</summary>
    [Fact]
    public void CreateAndDeployArtifactWritesOnlyChangedFiles()
    {
        // Create packs wd/SRC into the library as Web, and the first deploy writes both of its
        // files into wd/TRG.
        Assert.Contains("Information: Artifact successfully created.", this.Bm("action", "CreateArtifactAction", "ArtifactName=Web"));
        Assert.EndsWith("Status: Succeeded", this.Bm("action", "DeployArtifactAction", "ArtifactName=Web"));
        Assert.Equal(("one", "two"), (this.Text("wd/TRG/a.txt"), this.Text("wd/TRG/sub/b.txt")));

        // Three changes before the second deploy: a target file that differs in content but not in
        // size or time, a target folder the artifact lacks, and a source file grown from two to
        // two!.
        this.Write("wd/TRG/a.txt", "ONE");
        this.Write("wd/TRG/old/stale.txt", "x");
        this.Write("wd/SRC/sub/b.txt", "two!");
        this.Bm("action", "CreateArtifactAction", "ArtifactName=Web");
        // Of the artifact's 2 files only sub/b.txt differs in size, so 1 is counted as changed.
        // a.txt keeps ONE because size and time still match, and old/ is deleted because the
        // artifact lacks it.
        Assert.Contains("Debug: 2 files in artifact; 1 files have changed", this.Bm("action", "DeployArtifactAction", "ArtifactName=Web"));
        Assert.Equal(("ONE", "two!", false), (this.Text("wd/TRG/a.txt"), this.Text("wd/TRG/sub/b.txt"), Directory.Exists(Path.Combine(this.root, "wd/TRG/old"))));
    }

    /// <summary>The target keeps what the artifact lacks when told so or when the zip itself is deployed; an artifact of
    /// the referenced release comes from its latest build; one that is not there fails.</summary>
    [Theory]
    [InlineData("Web", "wd/TRG/stale.txt", "x", "DoNotClearTargetDirectory=true")]
    [InlineData("Web", "wd/TRG/Web.zip", "zip", "DeployAsZipFile=true")]
    [InlineData("Web", "wd/TRG/stale.txt", "(none)")]
    [InlineData("Lib", "wd/TRG/lib.txt", "lib", "--deployable", "Lib")]
    [InlineData("Nope", "wd/TRG/stale.txt", "Error: The artifact could not be found.")]
    public void DeployArtifactTakesItsOptions(string name, string file, string expected, params string[] args)
    {
        // Both artifacts exist in every case: Web of Depot 4.0 build 2, and Lib created from wd41
        // in Dock 5.0 build 1, the release that Depot's deployable Lib references.
        this.Bm("action", "CreateArtifactAction", "ArtifactName=Web");
        this.Write("wd41/SRC/lib.txt", "lib");
        Run("--data", this.data, "--workdir", Path.Combine(this.root, "wd41"), "--app", "Dock", "--release", "5.0", "--build", "1", "action", "CreateArtifactAction", "ArtifactName=Lib");
        // Whether this file survives shows whether the target was cleared.
        this.Write("wd/TRG/stale.txt", "x");
        // Words containing = are action properties and go after the action; the rest, such as
        // --deployable Lib, are host options and go before it. TakeWhile stops at the first word
        // without =, so a case lists its properties first.
        var options = args.TakeWhile(a => a.Contains('=')).ToArray();
        var output = this.Bm(args.Skip(options.Length).Concat(new[] { "action", "DeployArtifactAction", "ArtifactName=" + name }).Concat(options).ToArray());
        // Three checks in one. An expected error is compared with the first trimmed Error line, a
        // zip case checks only that the file exists, and any other case compares the file's text
        // or (none). The third case passes no option, so the stale file is gone.
        Assert.Equal(expected, expected.StartsWith("Error") ? output.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("Error")) : file.EndsWith(".zip") ? (File.Exists(Path.Combine(this.root, file)) ? "zip" : "(none)") : this.Text(file));
    }

    /// <summary>
    /// Web captures wd/SRC. Lib is the deployable that Depot 4.0 references from Dock, so creating
    /// it is refused. An empty SRC folder only warns.
    /// </summary>
    [Theory]
    [InlineData("Web", "Debug: Transferring file to artifact library...", "--deployable", "Web")]
    [InlineData("Lib", "Error: An Artifact cannot be created for this Deployable because the Deployable is Referenced", "--deployable", "Lib")]
    [InlineData("Web", "Warning: There are no files to capture in this artifact.", "--workdir", "{root}/empty")]
    public void CreateArtifactRefusesAReferencedDeployable(string name, string log, params string[] options)
    {
        // Created in every case so that the workdir override has a SRC folder with no files in it.
        Directory.CreateDirectory(Path.Combine(this.root, "empty", "SRC"));
        Assert.Contains(log, this.Bm(options.Concat(new[] { "action", "CreateArtifactAction", "ArtifactName=" + name }).ToArray()));
        // The zip lies under library/application id/release/build number/name.zip. It exists
        // unless the log was an error, so the empty-source warning still leaves one.
        Assert.Equal(!log.StartsWith("Error"), File.Exists(Path.Combine(Library, "40", "4.0", "2", name + ".zip")));
    }

    /// <summary>The comparison report lists the files changed (information) and deleted (error) since the previous build or
    /// the last deployed release; the unchanged file is not listed.</summary>
    [Theory]
    [InlineData("Scope=Build", "1")]
    [InlineData("Scope=Release", "3.0")]
    public void CompareArtifactsAttachesTheChangesSinceTheBuildOrRelease(string scope, string previous)
    {
        // The current artifact is Web of 4.0 build 2. The previous one is made from wd1 either as
        // 4.0 build 1 (Scope=Build) or as build 1 of 3.0, the deployed release (Scope=Release).
        this.Bm("action", "CreateArtifactAction", "ArtifactName=Web");
        Run("--data", this.data, "--workdir", Path.Combine(this.root, "wd1"), "--app", "Depot", "--release", previous == "1" ? "4.0" : previous, "--build", "1", "action", "CreateArtifactAction", "ArtifactName=Web");
        // A second run finds the first run's extracted files and replaces them.
        Assert.EndsWith("Status: Succeeded", this.Bm("action", "CompareArtifactsReportingAction", "ArtifactName=Web", "OutputName=Changes", scope));
        Assert.EndsWith("Status: Succeeded", this.Bm("action", "CompareArtifactsReportingAction", "ArtifactName=Web", "OutputName=Changes", scope));
        var report = this.Report("Changes");
        // Rows alternate the odd and even classes; the deleted gone.txt comes first as an error
        // block and the changed sub/b.txt second as information.
        Assert.Contains("<tr class=\"odd\"><td><div class=\"info-block error\">/gone.txt</div></td></tr><tr class=\"even\"><td><div class=\"info-block information\">/sub/b.txt</div></td></tr></tbody>", report);
        Assert.DoesNotContain("a.txt", report);
    }

    /// <summary>Dock 5.0 has one build only; Depot's deployed release 3.0 has no artifact.</summary>
    [Theory]
    [InlineData("Dock", "5.0", "1", "Scope=Build", "Information: There must be at least 2 builds for the current release")]
    [InlineData("Depot", "4.0", "2", "Scope=Release", "Warning: A previous release's artifact could not be found")]
    public void CompareArtifactsWithoutAPreviousArtifactAttachesNothing(string app, string release, string build, string scope, string log)
    {
        // Both cases have an artifact for the current build, so only the previous one is missing:
        // Dock 5.0 has build 1 alone, and Depot's deployed 3.0 never got an artifact.
        this.Bm("action", "CreateArtifactAction", "ArtifactName=Web");
        Assert.Contains(log, this.Bm("--app", app, "--release", release, "--build", build, "action", "CompareArtifactsReportingAction", "ArtifactName=Web", "OutputName=Changes", scope));
        // In both cases nothing is attached to execution 40.
        Assert.Equal("(none)", this.Report("Changes"));
    }

    /// <summary>The directory report is a zip of its files, the default page first.</summary>
    [Theory]
    [InlineData("DefaultPage=index.html", "index.html, a.css, img/logo.png")]
    [InlineData("DefaultPage=", "Error: A default page must be specified for this action to generate a report.")]
    [InlineData("DefaultPage=home.html", "Error: Specified default page \"home.html\" does not exist.")]
    public void ReportFromDirectoryAttachesTheDirectory(string page, string expected)
    {
        // The site has three files; the expected entry list puts index.html first even though it
        // sorts after a.css.
        this.Write("wd/SRC/site/a.css", "css");
        this.Write("wd/SRC/site/img/logo.png", "png");
        this.Write("wd/SRC/site/index.html", "<h1>Hi</h1>");
        // OverriddenSourceDirectory is relative to wd/SRC. The page word is passed even when its
        // value is blank (DefaultPage=).
        var output = this.Bm("action", "ReportFromDirectoryAction", "OutputName=Site", "OverriddenSourceDirectory=site", page);
        Assert.Contains(expected.StartsWith("Error") ? expected : "Information: Report \"Site\" attached.", output);
        // On error nothing is attached; otherwise the zip's entry names must equal the expected
        // list exactly, order included.
        Assert.Equal(expected.StartsWith("Error") ? "(none)" : expected, this.Report("Site"));
    }

    /// <summary>The command's output (or its report file) is attached, through the XSL transform when there is one; a
    /// failing command attaches nothing unless its exit code is ignored.</summary>
    [Theory]
    [InlineData("exit 0", "<li>a: 1</li><li>b: 0</li>", "UseCommandStandardOut=true")]
    [InlineData("exit 0", "<results><test name='a' ok='1'/><test name='b' ok='0'/></results>", "UseCommandStandardOut=true", "TransformXsl=")]
    [InlineData("exit 3", "Error: The exit code returned from the report-generating executable was non-zero.", "UseCommandStandardOut=true")]
    [InlineData("exit 3", "<li>a: 1</li><li>b: 0</li>", "UseCommandStandardOut=true", "IgnoreExitCode=true")]
    [InlineData("echo '<results><test name=\"c\" ok=\"1\"/></results>' > out.xml", "<li>c: 1</li>", "OutputFilePath=out.xml")]
    [InlineData("exit 0", "Error: The specified report output file \"none.xml\" could not be found.", "OutputFilePath=none.xml")]
    public void XslReportAttachesTheTransformedOutput(string end, string expected, params string[] args)
    {
        // The script prints two test results and then runs the case's final line: a plain exit,
        // exit 3, or an echo that writes its own out.xml.
        this.Write("wd/SRC/test.sh", "#!/bin/sh\necho \"<results><test name='a' ok='1'/><test name='b' ok='0'/></results>\"\n" + end + "\n");
        // Turns each test element into <li>name: ok</li> inside a ul, so the two printed results
        // become <li>a: 1</li><li>b: 0</li>.
        const string xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'><ul><xsl:for-each select='//test'>"
            + "<li><xsl:value-of select='@name'/>: <xsl:value-of select='@ok'/></li></xsl:for-each></ul></xsl:template></xsl:stylesheet>";
        // Case words come after TransformXsl, so the second case's blank TransformXsl= is the
        // later value and the raw XML is attached untransformed.
        var output = this.Bm(new[] { "action", "XslReportingAction", "OutputName=Tests", "ExePath=/bin/sh", "Arguments=test.sh", "TransformXsl=" + xsl }.Concat(args).ToArray());
        Assert.Contains(expected.StartsWith("Error") ? expected : "Information: Report \"Tests\" attached.", output);
        // Contains rather than Equal, because the transformed page also holds the ul around the
        // items.
        Assert.Contains(expected.StartsWith("Error") ? "(none)" : expected, this.Report("Tests"));
    }

    /// <summary>The previous directory (Path1) against the current one (Path2), or the source against the target directory
    /// of an action saved with them.</summary>
    [Theory]
    [InlineData(">Removed</td><td>/gone.txt<|>Changed</td><td>/sub/b.txt<", "Path1=../../wd1/SRC", "Path2=.")]
    [InlineData(">Removed</td><td>/gone.txt<|>Changed</td><td>/sub/b.txt<|>Unchanged</td><td>/a.txt<", "Path1=../../wd1/SRC", "Path2=.", "IncludeUnchanged=true")]
    [InlineData(">Changed</td><td>/gone.txt<|>Removed</td><td>/sub/b.txt<", "OverriddenSourceDirectory=.", "OverriddenTargetDirectory=../../wd1/SRC")]
    public void CompareDirectoriesAttachesTheDifferences(string rows, params string[] args)
    {
        // Paths are relative to wd/SRC, so ../../wd1/SRC is build 1's sources. The saved-source
        // form maps source to Path1 and target to Path2. With the current sources as Path1, the
        // two one-sided files therefore swap labels compared with the first case: gone.txt is
        // Changed and sub/b.txt is Removed.
        Assert.EndsWith("Status: Succeeded", this.Bm(new[] { "action", "CompareDirectoriesReportingAction", "OutputName=Dirs" }.Concat(args).ToArray()));
        var report = this.Report("Dirs");
        // Keeps the expected fragments the report contains and compares them with the full list,
        // so every fragment must appear, in any order within the report.
        Assert.Equal(rows.Split('|'), rows.Split('|').Where(report.Contains));
        // Only the IncludeUnchanged case passes three words, so the word Unchanged must appear
        // exactly then.
        Assert.Equal(args.Length == 3, report.Contains("Unchanged"));
    }

    /// <summary>Each issue action through a legacy provider (Depot, with built-in issues) and a connection (Dock, 5.0).</summary>
    [Theory]
    [InlineData("4.0", "$.TrackerIssues[*].Description_Text", "Bug. Shipped., Typo.", "AppendIssueDescriptionAction", "TextToAppend= Shipped.", "StatusFilter=open")]
    [InlineData("5.0", "$.TrackerIssues[*].Comments[*]", "Shipped", "AppendIssueDescriptionAction", "TextToAppend=Shipped", "StatusFilter=Resolved")]
    [InlineData("4.0", "$.TrackerIssues[*].Status", "Open, Testing, Open, Resolved, Open", "ChangeIssueStatusAction", "NewStatus=Testing", "FromStatus=resolved")]
    [InlineData("5.0", "$.TrackerIssues[*].Status", "Open, Resolved, Done, Done, Open", "ChangeIssueStatusAction", "NewStatus=Done")]
    [InlineData("4.0", "$.TrackerIssues[*].Status", "Closed, Closed, Open, Resolved, Open", "CloseIssuesAction")]
    [InlineData("5.0", "$.TrackerIssues[*].Status", "Open, Resolved, Closed, Closed, Open", "CloseIssuesAction")]
    public void IssueActionsUpdateTheReleasesIssues(string release, string path, string expected, params string[] action)
    {
        // Release 4.0 runs as Depot build 2 through legacy provider 1, and 5.0 runs as Dock build
        // 1 through connection provider 2.
        Assert.EndsWith("Status: Succeeded", this.Bm(new[] { "--app", release == "4.0" ? "Depot" : "Dock", "--release", release, "--build", release == "4.0" ? "2" : "1", "action" }.Concat(action).ToArray()));
        // Store lists all five tracker issues, so each expected string also shows the other
        // release's issues untouched. Examples: StatusFilter=open matches only T-1, which gets "
        // Shipped." appended; FromStatus=resolved moves only T-2 to Testing; the connection adds a
        // comment instead of editing the description.
        Assert.Equal(expected, this.Store(path));
    }

    /// <summary>
    /// The first close finds issue 1 open and records build 2 as its closing build; the second
    /// finds none open and logs no count line.
    /// </summary>
    [Fact]
    public void CloseIssuesClosesTheOpenBuiltInIssuesWithTheBuild()
    {
        Assert.Contains("Information: 1 BuildMaster issues closed.", this.Bm("action", "CloseIssuesAction"));
        Assert.DoesNotContain("BuildMaster issues", this.Bm("action", "CloseIssuesAction"));
        Assert.Equal("True, 2", this.Store("$.Issues[0].['Closed_Indicator','Closed_Build_Number']"));
    }

    /// <summary>
    /// Dusty uses provider 3, whose append, change-status and close capabilities are all off; every
    /// action fails and T-5 stays Open.
    /// </summary>
    [Theory]
    [InlineData("Error: The application issue tracker does not support updating issues.", "AppendIssueDescriptionAction", "TextToAppend=x")]
    [InlineData("Error: The provider does not support updating issues.", "ChangeIssueStatusAction", "NewStatus=Done")]
    [InlineData("Error: The provider does not support updating issues.", "CloseIssuesAction")]
    public void IssueActionsFailWhereTheTrackerCannotUpdate(string error, params string[] action)
    {
        var output = this.Bm(new[] { "--app", "Dusty", "--release", "6.0", "--build", "1", "action" }.Concat(action).ToArray());
        Assert.Contains(error, output);
        Assert.EndsWith("Status: Failed", output);
        Assert.Equal("Open", this.Store("$.TrackerIssues[4].Status"));
    }

    /// <summary>Each source control action; files land under the test's folder.</summary>
    [Theory]
    [InlineData("wd/TRG/latest/sub/g.txt", "r2", "GetLatestAction", "ProviderId=5", "SourcePath=trunk", "OverriddenTargetDirectory=latest")]
    [InlineData("repo.labels/v1/trunk/sub/g.txt", "r2", "ApplyLabelAction", "ProviderId=4", "SourcePath=trunk", "UserDefinedLabel=v1")]
    [InlineData("repo/tags/1/f.txt", "r1", "BranchAction", "ProviderId=4", "SourcePath=trunk", "TargetPath=tags/1", "Comment=release")]
    [InlineData("wd/SRC/files.txt", "f.txt\nsub\n", "ExecuteClientCommandAction", "ProviderId=5", "ClientCommand=ls", "ClientCommandArguments=trunk", "OutputFileName=files.txt")]
    public void SourceControlActionsWorkOnTheRepository(string file, string expected, params string[] action)
    {
        // ProviderId picks the folder provider: 4 has labels and tags, 5 has neither. A relative
        // target folder lands under wd/TRG, a client command's output file under wd/SRC, and
        // labels in repo.labels beside repo.
        Assert.EndsWith("Status: Succeeded", this.Bm(new[] { "action" }.Concat(action).ToArray()));
        // The ls case expects each entry followed by a newline: f.txt, then sub.
        Assert.Equal(expected, this.Text(file));
    }

    [Fact]
    public void GetLabeledGetsTheLabeledFilesIntoTheClearedTarget()
    {
        // Trunk is labeled v1 before f.txt changes, so getting v1 must still return r1.
        this.Bm("action", "ApplyLabelAction", "ProviderId=4", "SourcePath=trunk", "UserDefinedLabel=v1");
        this.Write("repo/trunk/f.txt", "r1 changed");
        this.Write("wd/TRG/stale.txt", "x");
        // ClearTargetDirectory=true removes the stale file before the labeled files are written.
        Assert.EndsWith("Status: Succeeded", this.Bm("action", "GetLabeledAction", "ProviderId=4", "SourcePath=trunk", "UserDefinedLabel=v1", "ClearTargetDirectory=true"));
        Assert.Equal(("r1", "(none)"), (this.Text("wd/TRG/f.txt"), this.Text("wd/TRG/stale.txt")));
    }

    [Theory]
    [InlineData("ClearTargetDirectory=true", "(none)")]
    [InlineData("ClearTargetDirectory=false", "x")]
    public void GetLatestClearsTheTargetWhenAsked(string clear, string stale)
    {
        // Case 1 expects the stale file gone, case 2 expects it kept; f.txt arrives in both.
        this.Write("wd/TRG/stale.txt", "x");
        this.Bm("action", "GetLatestAction", "ProviderId=5", "SourcePath=trunk", clear);
        Assert.Equal(("r1", stale), (this.Text("wd/TRG/f.txt"), this.Text("wd/TRG/stale.txt")));
    }

    [Fact]
    public void ExecuteClientCommandLogsTheOutputWithoutAFile()
    {
        // Without OutputFileName, the command's stdout is logged as Information lines after the
        // action and executing lines, joined with the platform newline.
        var output = this.Bm("action", "ExecuteClientCommandAction", "ProviderId=5", "ClientCommand=ls", "ClientCommandArguments=trunk/sub");
        Assert.Contains("Action: ls trunk/sub (Plain)" + Environment.NewLine + "Information: Executing command ls..." + Environment.NewLine + "Information: g.txt", output);
        // ls on a missing path exits with code 2, which the action reports as an error.
        Assert.Contains("Error: ls exited with code 2.", this.Bm("action", "ExecuteClientCommandAction", "ProviderId=5", "ClientCommand=ls", "ClientCommandArguments=nothing"));
    }

    /// <summary>A provider without labels or tags fails the action before it touches the target.</summary>
    [Theory]
    [InlineData("Error: The Folder provider does not support labeling. Consider using the \"Tag\" action instead.", "ApplyLabelAction", "UserDefinedLabel=v1")]
    [InlineData("Error: The Folder provider does not support labeling. Consider using the \"Get Latest\" action instead", "GetLabeledAction", "UserDefinedLabel=v1", "ClearTargetDirectory=true")]
    [InlineData("Error: The Folder provider does not support tagging.", "BranchAction", "TargetPath=tags/1")]
    public void LabelsAndTagsNeedAProviderThatHasThem(string error, params string[] action)
    {
        // The stale file must survive, which shows the check runs before any clearing, even with
        // ClearTargetDirectory=true in the get-labeled case.
        this.Write("wd/TRG/stale.txt", "x");
        // ProviderId=5, the provider without labels or tags, is added after each case's own
        // properties.
        var output = this.Bm(new[] { "action" }.Concat(action).Concat(new[] { "ProviderId=5", "SourcePath=trunk" }).ToArray());
        Assert.Contains(error, output);
        Assert.EndsWith("Status: Failed", output);
        Assert.Equal("x", this.Text("wd/TRG/stale.txt"));
    }

    /// <summary>
    /// Each case is split on spaces, so no value may contain one. Expected texts are fragments of
    /// the rendered editor or of the values read back, with booleans coming back as True. The first
    /// case also posts a value with --post, after which the read-back ArtifactName is Site rather
    /// than Web.
    /// </summary>
    [Theory]
    [InlineData("CreateArtifactAction ArtifactName=Web UseLegacyStoragePath=true --post ctl00$ctl02=Site", "ArtifactName=Site", "UseLegacyStoragePath=True")]
    [InlineData("DeployArtifactAction ArtifactName=Web DoNotClearTargetDirectory=true", "ArtifactName=Web", "DoNotClearTargetDirectory=True")]
    [InlineData("CompareArtifactsReportingAction ArtifactName=Web OutputName=Changes Scope=Build", "value=\"Build\" checked=\"checked\"", "Scope=Build")]
    [InlineData("CompareDirectoriesReportingAction OutputName=Dirs Path1=a Path2=b IncludeUnchanged=true", "Path1=a", "Path2=b", "IncludeUnchanged=True")]
    [InlineData("CompareDirectoriesReportingAction OutputName=Dirs OverriddenSourceDirectory=a OverriddenTargetDirectory=b", "Path1=a", "Path2=b")]
    [InlineData("ReportFromDirectoryAction OutputName=Site DefaultPage=index.html", "DefaultPage=index.html", "OutputName=Site")]
    [InlineData("XslReportingAction OutputName=Tests ExePath=run.sh IgnoreExitCode=true", "ExePath=run.sh", "IgnoreExitCode=True", "UseCommandStandardOut=True")]
    [InlineData("AppendIssueDescriptionAction TextToAppend=Shipped StatusFilter=Open", "StatusFilter=Open", "TextToAppend=Shipped")]
    [InlineData("ChangeIssueStatusAction NewStatus=Done FromStatus=Open", "FromStatus=Open", "NewStatus=Done")]
    [InlineData("CloseIssuesAction", "This action requires no additional configuration.")]
    [InlineData("ApplyLabelAction SourcePath=trunk UserDefinedLabel=v1", "SourcePath=trunk", "UserDefinedLabel=v1")]
    [InlineData("BranchAction SourcePath=trunk TargetPath=tags/1 Comment=c", "Comment=c", "TargetPath=tags/1")]
    [InlineData("ExecuteClientCommandAction ClientCommand=ls ClientCommandArguments=-l", "ExecuteClientCommandActionEditor_Init(", "ClientCommand=ls", "ClientCommandArguments=-l")]
    [InlineData("GetLabeledAction SourcePath=trunk UserDefinedLabel=v1 OverriddenTargetDirectory=lab", "OverriddenTargetDirectory=lab", "UserDefinedLabel=v1")]
    [InlineData("GetLatestAction SourcePath=trunk ClearTargetDirectory=true", "ClearTargetDirectory=True", "SourcePath=trunk")]
    public void EditorsRenderAndReadBackTheirAction(string args, params string[] expected)
    {
        // Only --data precedes the edit verb; no application, release or execution is given.
        var output = Run(new[] { "--data", this.data, "edit" }.Concat(args.Split(' ')).ToArray());
        foreach (var text in expected)
            Assert.Contains(text, output);
    }
}
