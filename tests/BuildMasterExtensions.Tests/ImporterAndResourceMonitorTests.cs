/*
 * Drives the host's importer, monitor and edit verbs through `Run`, and checks the text they
 * print. Each call gets a fresh copy of the `Json` store from `Data`, unless a test passes one
 * data file to share between calls. The constructor fills a temporary drop folder and removes the
 * artifact folder for application 9; `Dispose` deletes the drop folder. The CI tests start a
 * loopback `CIServer` on `Port` before running the monitor. Calls that share a data file see what
 * the monitor saved on earlier calls.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>The file system build importer (with its template's forms) and the CI project monitor, through bmhost's
/// importer, monitor and edit verbs; the CI server is a loopback one of the kind the stand-in's JsonCIProject asks.</summary>
public class ImporterAndResourceMonitorTests : IDisposable
{
    /// <summary>
    /// The port comes from PRIVOBEX_TEST_CI_PORT when that parses as an int, and is 8765 otherwise.
    /// The same value goes into the resources' ServerUrl and into the `CIServer` prefix, so the two
    /// always agree.
    /// </summary>
    private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("PRIVOBEX_TEST_CI_PORT"), out int p) ? p : 8765;

    /// <summary>
    /// Two CI resources. "web-ci" belongs to application 9 and asks for project "web", which
    /// `CIServer` serves. "old-ci" has no application and asks for project "gone", which `CIServer`
    /// answers with 404. PORT is replaced after the raw string is built.
    /// </summary>
    private static readonly string Json = """
    {
      "Applications": [ { "Application_Id": 9, "Application_Name": "Imports", "Active_Indicator": true } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 9, "Release_Number": "1.0", "Release_Sequence": 1 } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 1, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "Servers": [ { "Server_Id": 1, "Server_Name": "local", "ServerType_Code": "S", "Active_Indicator": true } ],
      "SecureResources": [
        { "SecureResource_Id": 3, "SecureResource_Name": "web-ci", "Application_Id": 9, "ResourceType_Code": "CIProject",
          "Resource_Configuration": "<Privobex.Extensibility.CIServers.JsonCIProject Assembly=\"BuildMasterCore\" ServerUrl=\"http://127.0.0.1:PORT\" ProjectId=\"web\"/>" },
        { "SecureResource_Id": 4, "SecureResource_Name": "old-ci", "ResourceType_Code": "CIProject",
          "Resource_Configuration": "<Privobex.Extensibility.CIServers.JsonCIProject Assembly=\"BuildMasterCore\" ServerUrl=\"http://127.0.0.1:PORT\" ProjectId=\"gone\"/>" } ]
    }
    """.Replace("PORT", Port.ToString());

    /// <summary>
    /// Picks the one existing build for the importer calls. The monitor tests leave it out because
    /// the monitor creates builds of its own.
    /// </summary>
    private const string Build = "--app Imports --release 1.0 --build 1";

    /// <summary>The drop folder: app.txt, lib.zip (holding x.dll) and sub/b.txt.</summary>
    private readonly string drop = Path.Combine(Path.GetTempPath(), "bmhost-drop-" + Guid.NewGuid().ToString("N"));

    public ImporterAndResourceMonitorTests()
    {
        // Creating "sub" also creates the drop folder itself.
        Directory.CreateDirectory(Path.Combine(this.drop, "sub"));
        File.WriteAllText(Path.Combine(this.drop, "app.txt"), "app");
        File.WriteAllText(Path.Combine(this.drop, "sub", "b.txt"), "b");
        // The library is staged in a sibling folder so that the zip is not written into the folder
        // being zipped. `CreateFromDirectory` stores x.dll at the zip's root without a base
        // folder, which is why the importer reports "lib: x.dll". The staging folder is then
        // removed, so only lib.zip remains in the drop.
        var lib = Directory.CreateDirectory(this.drop + "-lib").FullName;
        File.WriteAllText(Path.Combine(lib, "x.dll"), "x");
        ZipFile.CreateFromDirectory(lib, Path.Combine(this.drop, "lib.zip"));
        Directory.Delete(lib, true);
        // Each test starts without this artifact folder for application 9.
        var library = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts", "9");
        if (Directory.Exists(library))
            Directory.Delete(library, true);
    }

    public void Dispose() => Directory.Delete(this.drop, true);

    /// <summary>
    /// The store path comes first, then the words of `args` after {drop} is replaced by the real
    /// folder. Arguments are split on spaces with empty entries dropped, so no single value can
    /// contain a space.
    /// </summary>
    private string Bm(string args, string data = null) =>
        Run(new[] { "--data", data ?? Data(Json) }.Concat(args.Replace("{drop}", this.drop).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

    /// <summary>
    /// Joins with `Environment.NewLine`, the same separator `NoDebug` splits on, so expected text
    /// compares line for line with real output.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    /// <summary>The output without its debug lines (their order follows the file system's).</summary>
    private static string NoDebug(string output) => Lines(output.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(l => !l.StartsWith("Debug: ")).ToArray());

    /// <summary>
    /// Cases: (1) With "**", ZipFilesInDropLocation=true and a single artifact name, everything
    /// goes into "Site", lib.zip stays a file and the folder shows as "sub/". (2) With "*" and no
    /// single name, each top-level file becomes an artifact named after its stem; lib.zip is
    /// expanded into "lib", and sub/b.txt does not match. (3) The template case posts the
    /// subdirectory choice sub, so only b.txt is imported. `EndsWith` ignores rendered forms before
    /// the result.
    /// </summary>
    [Theory]
    [InlineData("FileSystemBuildImporter DropLocation={drop} FileMasks=** ZipFilesInDropLocation=true SingleFileArtifactName=Site", "artifact Site: app.txt, lib.zip, sub/, sub/b.txt")]
    [InlineData("FileSystemBuildImporter DropLocation={drop} FileMasks=*", "artifact app: app.txt", "artifact lib: x.dll")]
    [InlineData("FileSystemBuildImporterTemplate DropLocationBase={drop} DropLocationBehavior=ChooseSubdirectory FileMasks=* ZipFilesInDropLocation=true SingleFileArtifactName=Site --post ctl00$ctl05$ctl01={drop}/sub",
        "SingleFileArtifactName=Site", "ZipFilesInDropLocation=True", "Information: Beginning file system artifact import...", "Information: File system artifact import complete.", "artifact Site: b.txt")]
    public void ImportersImportTheDropFolder(string args, params string[] expected) => Assert.EndsWith(Lines(expected), NoDebug(Bm(Build + " importer " + args)));

    /// <summary>
    /// Each expected part must only appear somewhere in the output. "DropLocation={drop}\n" pins
    /// the chosen location to exactly the drop folder, ending the line. The locked case renders the
    /// folder as plain text and disables the artifact and mask controls. The AllowAnyDirectory case
    /// posts a folder that overrides the base. Without any drop location the importer reports a
    /// configuration error.
    /// </summary>
    [Theory]
    [InlineData("FileSystemBuildImporterTemplate DropLocationBase={drop} DropLocationBehavior=Locked FileMasks=*.txt ZipFilesInDropLocationLocked=true SingleFileArtifactNameLocked=true FileMasksLocked=true",
        "<p>{drop}</p>", "id=\"ctl00_ddlArtifactSelection\" class=\"aspNetDisabled\">", "name=\"ctl00$ctl06\" disabled=\"disabled\">", "DropLocation={drop}\n", "artifact app: app.txt")]
    [InlineData("FileSystemBuildImporterTemplate DropLocationBase=/elsewhere DropLocationBehavior=AllowAnyDirectory FileMasks=* --post ctl00$ctl05$ctl00={drop}/sub",
        "<input type=\"text\" value=\"/elsewhere\" name=\"ctl00$ctl05$ctl00\" />", "DropLocation={drop}/sub", "artifact b: b.txt")]
    [InlineData("FileSystemBuildImporter FileMasks=*", "Error: Configuration error: Drop location has not been specified.")]
    public void ImportFormsFollowTheTemplate(string args, params string[] expected)
    {
        var output = Bm(Build + " importer " + args);
        // Output newlines are turned into "\n" so the expected parts, written with "\n", match on
        // any platform.
        foreach (var part in expected)
            Assert.Contains(part.Replace("{drop}", this.drop), output.Replace(Environment.NewLine, "\n"));
    }

    /// <summary>
    /// The first case posts the "Multiple" artifact selection. The read-back then shows the zip and
    /// lock flags as False, and the server select marks server 1 as selected. The second case
    /// renders the comma list of status names one per line in a textarea.
    /// </summary>
    [Theory]
    [InlineData("FileSystemBuildImporterTemplate DropLocationBase=/drops DropLocationBehavior=Locked FileMasks=*.txt,*.zip ZipFilesInDropLocation=true SingleFileArtifactName=Site FileMasksLocked=true ServerId=1 --post ddlArtifactSelection=Multiple",
        "<option value=\"1\" selected>local</option>", "DropLocationBase=/drops", "DropLocationBehavior=Locked", "FileMasks=*.txt,*.zip", "FileMasksLocked=True", "ServerId=1",
        "SingleFileArtifactName=Site", "SingleFileArtifactNameLocked=False", "ZipFilesInDropLocation=False", "ZipFilesInDropLocationLocked=False")]
    [InlineData("CIProjectMonitor StatusNames=success,unstable VariableFilters=Branch=release*", "success\nunstable</textarea>", "StatusNames=success,unstable", "VariableFilters=Branch=release*")]
    public void EditorsRenderAndReadBack(string args, string html, params string[] readBack)
    {
        var output = Bm("edit " + args);
        // Only the HTML check normalises newlines. The read-back check compares against `Lines`,
        // which uses `Environment.NewLine`.
        Assert.Contains(html, output.Replace(Environment.NewLine, "\n"));
        Assert.EndsWith(Lines(readBack), output);
    }

    /// <summary>
    /// A `$$` raw string, so single braces stay literal JSON and `{{ }}` interpolates. The build
    /// number and URL are both derived from `id`.
    /// </summary>
    private static string CIBuild(string id, string status, string scope, string date) => $$"""{ "id": "{{id}}", "number": "{{id}}", "status": "{{status}}", "scope": "{{scope}}", "url": "http://ci/{{id}}", "date": "{{date}}" }""";

    [Fact]
    public void CIMonitorReportsEachScopesLastBuild()
    {
        // In scope main the failed build 13 is skipped, so the success filter reports 12; in scope
        // dev it reports 7.
        using var ci = new CIServer { Builds = new() { CIBuild("13", "failure", "main", "2024-05-03"), CIBuild("12", "success", "main", "2024-05-02"), CIBuild("7", "success", "dev", "2024-04-01") } };
        // One data file serves all three runs, so each run sees the last builds the previous run
        // recorded.
        var data = Data(Json);
        const string check = "--resource web-ci --app Imports --release 1.0 monitor CIProjectMonitor StatusNames=success";
        // Each newly reported build creates a build in release 1.0. They are numbered 2 and 3
        // because build 1 already exists.
        Assert.Equal(Lines("Monitoring builds with success status", "main: 12", "created: build 2 of release 1.0", "dev: 7", "created: build 3 of release 1.0"), NoDebug(Bm(check, data)));
        // Nothing new is seen, so both scopes are "(unchanged)" and no build is created.
        Assert.Equal(Lines("Monitoring builds with success status", "main: 12 (unchanged)", "dev: 7 (unchanged)"), NoDebug(Bm(check, data)));
        // `CIServer` reads `Builds` on every request, so this addition shows up on the next run.
        // The new success build 14 replaces 12 and creates build 4.
        ci.Builds.Add(CIBuild("14", "success", "main", "2024-05-04"));
        Assert.Equal(Lines("Monitoring builds with success status", "main: 14", "created: build 4 of release 1.0", "dev: 7 (unchanged)"), NoDebug(Bm(check, data)));
        // The monitor writes its sync time into the shared data file.
        Assert.Contains("LastSync=", File.ReadAllText(data));
    }

    [Theory]
    [InlineData("VariableFilters=Branch=release*", true)]
    [InlineData("VariableFilters=Branch", true)]
    [InlineData("VariableFilters=Branch=main", false)]
    [InlineData("VariableFilters=Owner", false)]
    [InlineData("VariableFilters=Mode=fast", false)]
    [InlineData("StatusNames=failure", false)]
    public void CIMonitorFiltersBuildsByStatusAndVariables(string filter, bool accepted)
    {
        // The only build has an empty scope, so its report line is just "5". Its variables are
        // Branch "Release-2" and Mode "*". The cases expect the following: "release*" matches
        // "Release-2" despite case; a bare name needs only the variable to exist; "main" fails; a
        // missing Owner fails; the build's own "*" value is not a wildcard, so Mode=fast fails. A
        // failure-only status filter drops this success build.
        using var ci = new CIServer { Builds = new() { CIBuild("5", "success", "", "2024-05-01") }, Variables = { ["5"] = """{ "Branch": "Release-2", "Mode": "*" }""" } };
        Assert.Equal(accepted, NoDebug(Bm("--resource web-ci monitor CIProjectMonitor " + filter)).EndsWith(Environment.NewLine + "5"));
    }

    [Fact]
    public void CIMonitorRecordsAFailedSync()
    {
        // The server holds no builds; the only point is that it answers "gone" with 404.
        using var ci = new CIServer();
        var data = Data(Json);
        // The last output line carries the `WebException` message for that 404.
        Assert.Equal("error: The remote server returned an error: (404) Not Found.", Bm("--resource old-ci monitor CIProjectMonitor", data).Split('\n').Last());
        // The message is saved as LastSyncError inside the JSON text, so its quotes appear
        // backslash-escaped in the file.
        Assert.Contains("LastSyncError=\\\"The remote server returned an error: (404) Not Found.\\\"", File.ReadAllText(data));
        // An unknown resource name fails before any request, and the name is echoed back.
        Assert.Equal("error: No such resource (--resource): none", Bm("--resource none monitor CIProjectMonitor"));
    }

    /// <summary>The CI server on 127.0.0.1: GET /projects/web/builds gives <see cref="Builds"/>, GET
    /// /projects/web/builds/ID/variables the build's <see cref="Variables"/>; anything else is not found.</summary>
    private sealed class CIServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public List<string> Builds { get; set; } = new();
        public Dictionary<string, string> Variables { get; } = new();

        public CIServer()
        {
            // `HttpListener` prefixes must end with "/". The prefix uses the same `Port` that the
            // store's ServerUrl was given.
            this.listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            this.listener.Start();
            // Serves requests one at a time on a background task until the listener closes.
            Task.Run(async () =>
            {
                while (this.listener.IsListening)
                {
                    var context = await this.listener.GetContextAsync();
                    // Splitting on "/" gives a leading empty entry. For example,
                    // "/projects/web/builds" gives 4 parts and "/projects/web/builds/5/variables"
                    // gives 6, with the build id in part 4. Parts 1 and 3 are not checked.
                    var path = context.Request.Url.AbsolutePath.Split('/');
                    // A build with no stored variables gets "{}". Every other path, including
                    // project "gone", gets null and therefore a 404.
                    string body = path.Length == 4 && path[2] == "web" ? "[" + string.Join(",", this.Builds) + "]"
                        : path.Length == 6 && path[2] == "web" && path[5] == "variables" ? (this.Variables.TryGetValue(path[4], out var v) ? v : "{}") : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    // A 404 is sent with an empty body. Closing the response after every request
                    // keeps the client from waiting.
                    var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops `IsListening` and ends the serving task.
        /// </summary>
        public void Dispose() => this.listener.Close();
    }
}
