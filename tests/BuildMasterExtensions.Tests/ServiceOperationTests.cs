/*
 * Drives the host's operation, function and list verbs against a JSON store. Each run is checked
 * by its last status line and by its effects in the store or under a per-test folder. The
 * constructor writes a repository with a v1 label and builds zip artifacts straight into the
 * library folder for application 7, release 2.0, so no create step is needed. Operation splits a
 * context string into host options, appends the operation verb and its words, and replaces {root}
 * everywhere. Tests that chain runs reuse one data path so later runs see earlier changes; a fresh
 * Data() call starts over.
 */
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Operations on artifacts, issue trackers, source control, git services and the server pool, through bmhost's
/// operation and function verbs. The tracker, the repository (a folder) and the git service are the stand-in's.</summary>
public class ServiceOperationTests : IDisposable
{
    /// <summary>
    /// Shop (7) has two builds, uses the legacy tracker limited to category web, and allows
    /// built-in issues. Portal (8) uses the connection with a filter on web. Legacy's provider
    /// cannot append or close, and Broken names provider 99, which does not exist. Gone has an
    /// artifact row but no zip. The secure resources give one git-service repository (shop) and one
    /// plain git repository, and only web01 holds role web.
    /// </summary>
    private const string Json = """
    {
      "Applications": [
        { "Application_Id": 7, "Application_Name": "Shop", "Active_Indicator": true, "IssueTracking_Provider_Id": 1,
          "IssueTracking_CategoryIdList_Text": "<Array><Item>web</Item></Array>", "IssueTracking_AllowBuildMasterIssues_Indicator": true },
        { "Application_Id": 8, "Application_Name": "Portal", "Active_Indicator": true, "IssueTracking_Provider_Id": 2,
          "IssueTracking_Filter_Configuration": "<Privobex.BuildMaster.Extensibility.IssueTrackerConnections.TableIssueFilter Assembly='BuildMasterCore' CategoryId='web'/>" },
        { "Application_Id": 9, "Application_Name": "Legacy", "Active_Indicator": true, "IssueTracking_Provider_Id": 3 },
        { "Application_Id": 10, "Application_Name": "Broken", "Active_Indicator": true, "IssueTracking_Provider_Id": 99 }
      ],
      "Releases": [ { "Release_Id": 70, "Application_Id": 7, "Release_Number": "2.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 80, "Application_Id": 8, "Release_Number": "2.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 90, "Application_Id": 9, "Release_Number": "2.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 100, "Application_Id": 10, "Release_Number": "2.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Active" } ],
      "Builds": [ { "Build_Id": 700, "Release_Id": 70, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 701, "Release_Id": 70, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" },
                  { "Build_Id": 800, "Release_Id": 80, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "Artifacts": [ { "Build_Id": 700, "Artifact_Name": "Site" }, { "Build_Id": 701, "Artifact_Name": "Site" },
                     { "Build_Id": 700, "Artifact_Name": "Evil" }, { "Build_Id": 701, "Artifact_Name": "Gone" } ],
      "Issues": [ { "Issue_Id": 1, "Application_Id": 7, "Release_Number": "2.0", "BuildMasterIssue_Indicator": true, "Closed_Indicator": false },
                  { "Issue_Id": 2, "Application_Id": 7, "Release_Number": "2.0", "BuildMasterIssue_Indicator": false, "Closed_Indicator": false },
                  { "Issue_Id": 3, "Application_Id": 8, "Release_Number": "2.0", "BuildMasterIssue_Indicator": true, "Closed_Indicator": false } ],
      "Providers": [
        { "Provider_Id": 1, "Provider_Name": "Tracker", "ProviderType_Code": "IssueTracking",
          "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.IssueTracking.TableIssueTrackingProvider Assembly='BuildMasterCore'/>" },
        { "Provider_Id": 2, "Provider_Name": "Connection", "ProviderType_Code": "IssueTracking",
          "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.IssueTrackerConnections.TableIssueTrackerConnection Assembly='BuildMasterCore'/>" },
        { "Provider_Id": 3, "Provider_Name": "ReadOnly", "ProviderType_Code": "IssueTracking",
          "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.IssueTracking.TableIssueTrackingProvider Assembly='BuildMasterCore' CanAppendIssueDescriptions='false' CanCloseIssues='false'/>" },
        { "Provider_Id": 4, "Provider_Name": "Repo", "ProviderType_Code": "SourceControl",
          "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.SourceControl.LabeledFolderSourceControlProvider Assembly='BuildMasterCore' RootPath='{root}/repo'/>" },
        { "Provider_Id": 5, "Provider_Name": "Plain", "ProviderType_Code": "SourceControl",
          "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.SourceControl.FolderSourceControlProvider Assembly='BuildMasterCore' RootPath='{root}/repo'/>" }
      ],
      "TrackerIssues": [ { "Issue_Id": "T-1", "Release_Number": "2.0", "Category_Id": "web", "Status": "Open", "Description_Text": "Bug." },
                         { "Issue_Id": "T-2", "Release_Number": "2.0", "Category_Id": "web", "Status": "Resolved" },
                         { "Issue_Id": "T-3", "Release_Number": "2.0", "Category_Id": "db", "Status": "Open" } ],
      "SecureResources": [
        { "SecureResource_Name": "shop", "ResourceType_Name": "GitServiceRepository", "Configuration": { "UserName": "bot", "NamespaceName": "acme", "RepositoryName": "shop" } },
        { "SecureResource_Name": "plain", "ResourceType_Name": "GitRepository", "Configuration": { "RepositoryUrl": "https://git.example.test/shop.git" } }
      ],
      "PullRequests": [ { "Repository": "acme/shop", "PullRequest_Id": "5", "Head_Commit": "abc", "State": "open" },
                        { "Repository": "acme/other", "PullRequest_Id": "6", "Head_Commit": "def", "State": "open" } ],
      "Servers": [ { "Server_Id": 1, "Server_Name": "web01", "Active_Indicator": true }, { "Server_Id": 2, "Server_Name": "db01", "Active_Indicator": true } ],
      "ServerRoles": [ { "ServerRole_Id": 1, "ServerRole_Name": "web" } ],
      "ServerRoleServers": [ { "ServerRole_Id": 1, "Server_Id": 1 } ],
      "Executions": [ { "Execution_Id": 10 }, { "Execution_Id": 11 } ]
    }
    """;

    /// <summary>
    /// Context words for Shop 2.0 build 1, split on spaces by Operation; build 1's Site is the one
    /// containing a/x.txt.
    /// </summary>
    private const string Shop = "--app Shop --release 2.0 --build 1";
    /// <summary>
    /// A new instance per test gives each test its own folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "bmhost-services-" + Guid.NewGuid().ToString("N"));

    /// <summary>The repository folder (trunk, and label v1 of it), and the artifacts of Shop 2.0: Site of build 1 (a/x.txt,
    /// y.txt) and of build 2 (y.txt), and Evil of build 1 (an entry that climbs out of the target).</summary>
    public ServiceOperationTests()
    {
        // Trunk, plus label v1 holding an older f.txt, so content taken from v1 can be told apart
        // from trunk's.
        Write("repo/trunk/f.txt", "r1");
        Write("repo/trunk/sub/g.txt", "r2");
        Write("repo.labels/v1/trunk/f.txt", "old");
        // Build 1's Site has a folder entry a/ (null text) and two files; build 2's Site has only
        // y.txt with new text; Evil has one entry whose name climbs out of the target.
        Zip("1/Site.zip", ("a/", null), ("a/x.txt", "one"), ("y.txt", "two"));
        Zip("2/Site.zip", ("y.txt", "new"));
        Zip("1/Evil.zip", ("../evil.txt", "x"));
    }

    /// <summary>
    /// Only the test folder is removed; each constructor rewrites the library zips.
    /// </summary>
    public void Dispose() => Directory.Delete(this.root, true);

    private void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.root, path)));
        File.WriteAllText(Path.Combine(this.root, path), text);
    }

    /// <summary>
    /// Writes into the library at application 7, release 2.0, then build number and name. The old
    /// zip is deleted first because ZipFile.Open in Create mode throws on an existing file, while
    /// File.Delete does nothing when there is none.
    /// </summary>
    private static void Zip(string path, params (string Name, string Text)[] entries)
    {
        path = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts", "7", "2.0", path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // A null text writes nothing, so the entry named a/ stays an empty folder entry.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// Called again whenever a test needs a separate store, with {root} replaced so provider paths
    /// resolve under this test's folder.
    /// </summary>
    private string Data() => HostRun.Data(Json.Replace("{root}", this.root));

    /// <summary>
    /// The context is split on spaces with empty entries removed, so an empty context adds no
    /// words. {root} is replaced in context and operation words alike, which is how To={root}/out
    /// and --workdir {root}/wd reach this test's folder.
    /// </summary>
    private string Operation(string data, string context, params string[] operation) =>
        Run(new[] { "--data", data }.Concat(context.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { "operation" }).Concat(operation).Select(a => a.Replace("{root}", this.root)).ToArray());

    /// <summary>
    /// Joins every token the JSONPath selects with a comma and a space, in document order; no match
    /// gives an empty string.
    /// </summary>
    private static string Store(string data, string path) => string.Join(", ", JObject.Parse(File.ReadAllText(data)).SelectTokens(path).Select(t => t.ToString()));

    private string Text(string path) => File.Exists(Path.Combine(this.root, path)) ? File.ReadAllText(Path.Combine(this.root, path)) : "(none)";

    /// <summary>Each job from bmhost: its status is Normal and its effect is in the saved store ($...) or in a file under the
    /// test's folder.</summary>
    [Theory]
    [InlineData(Shop, "out/a/x.txt", "one", "Deploy-Artifact", "Name=Site", "To={root}/out")]
    [InlineData(Shop, "$.TrackerIssues[?(@.Issue_Id=='T-1')].Description_Text", "Bug.Shipped", "Add-Issue-Comment", "Text=Shipped")]
    [InlineData(Shop, "$.TrackerIssues[*].Status", "Closed, Closed, Open", "Close-Issues")]
    [InlineData("--app Portal --release 2.0", "$.TrackerIssues[*].Comments[*]", "Shipped, Shipped", "Issues::Add-Issue-Comment", "Text=Shipped")]
    [InlineData("--app Portal --release 2.0", "$.TrackerIssues[*].Status", "Closed, Closed, Open", "Close-Issues")]
    [InlineData("--workdir {root}/wd", "wd/SRC/sub/g.txt", "r2", "Get-Latest-Source", "Provider=repo", "From=trunk")]
    [InlineData("", "repo.labels/v2/trunk/sub/g.txt", "r2", "Apply-Label", "Provider=Repo", "Label=v2", "From=trunk")]
    [InlineData("", "repo.labels/v2/trunk/sub/g.txt", "r2", "Apply-Label", "Provider=Repo", "Label=v2", "To=trunk")]
    [InlineData("", "repo.labels/v2/trunk/sub/g.txt", "r2", "Apply-Label", "Provider=Repo", "Label=v2", "SourcePath=trunk")]
    [InlineData("--workdir {root}/wd", "wd/SRC/lab/f.txt", "old", "Get-Labeled-Source", "Provider=Repo", "Label=v1", "From=trunk", "To=lab")]
    [InlineData("", "repo/tags/1/sub/g.txt", "r2", "Tag-Path", "Provider=Repo", "From=trunk", "To=tags/1", "Comment=release")]
    [InlineData("--execution 10", "$.PullRequests[?(@.PullRequest_Id=='5')].State", "merged", "Git::Merge-PullRequest", "From=shop", "Id=5", "Head=abc")]
    [InlineData("--execution 10", "$.CommitStatuses[*].Description", "#10 completed.", "Git::Set-CommitStatus", "From=shop", "Commit=abc")]
    public void RunsFromTheHost(string context, string check, string expected, params string[] operation)
    {
        // Checks that start with $ are read from the saved store; any other check names a file
        // under root.
        var data = this.Data();
        // In the Shop and Portal cases T-3 stays Open and gets no comment, because both
        // applications limit issues to category web. Apply-Label accepts its path as From, To or
        // SourcePath.
        Assert.EndsWith("Status: Normal", this.Operation(data, context, operation));
        Assert.Equal(expected, check.StartsWith("$") ? Store(data, check) : this.Text(check));
    }

    /// <summary>The errors the operations check end the run as they say.</summary>
    [Theory]
    [InlineData(Shop, "Error: TransferAll and DeployAsZipFile properties cannot both be set to true", "Error", "Deploy-Artifact", "Name=Site", "TransferAll=true", "DeployAsZipFile=true")]
    [InlineData(Shop, "Error: Could not find artifact \"Nope\".", "Error", "Deploy-Artifact", "Name=Nope")]
    [InlineData(Shop, "Error: Source application (Nope) was not found.", "Error", "Deploy-Artifact", "Name=Site", "Application=Nope")]
    [InlineData(Shop, "Error: Source application (ID=7) has no \"9.9\" release.", "Error", "Deploy-Artifact", "Name=Site", "Application=Shop", "Release=9.9")]
    [InlineData(Shop, "Error: Source release has no active or deployed \"9\" build.", "Error", "Deploy-Artifact", "Name=Site", "Build=9")]
    [InlineData(Shop, "Error: Artifact file not found at expected path", "Error", "Deploy-Artifact", "Name=Gone", "Build=2")]
    [InlineData(Shop, "Error: Artifact entry \"../evil.txt\" resolves to a path outside of the target directory.", "Faulted", "Deploy-Artifact", "Name=Evil", "To={root}/out")]
    [InlineData("--app Legacy --release 2.0", "Error: The application issue tracker does not support updating issues.", "Error", "Add-Issue-Comment", "Text=x")]
    [InlineData("--app Legacy --release 2.0", "Error: The provider does not support updating issues.", "Error", "Close-Issues")]
    [InlineData("--app Broken --release 2.0", "Error: Invalid issue tracking provider ID.", "Faulted", "Close-Issues")]
    [InlineData("", "Error: Invalid source control provider: Nope", "Faulted", "Tag-Path", "Provider=Nope", "From=a", "To=b")]
    [InlineData("", "Error: The Folder provider does not support labeling/tagging.", "Error", "Apply-Label", "Provider=Plain", "Label=v2", "From=trunk")]
    [InlineData("--workdir {root}/wd", "Error: The Folder provider does not support labeling.", "Error", "Get-Labeled-Source", "Provider=Plain", "Label=v1")]
    [InlineData("", "Error: The Folder provider does not support labeling/tagging.", "Error", "Tag-Path", "Provider=Plain", "From=trunk", "To=tags/1")]
    [InlineData("", "Error: Missing required argument Label.", "Error", "Apply-Label", "Provider=Repo", "From=trunk")]
    [InlineData("--execution 10", "Error: Missing or invalid git repository connection.", "Error", "Git::Merge-PullRequest", "From=plain", "Id=5", "Head=abc")]
    [InlineData("--execution 10", "Error: Missing or invalid git repository connection.", "Error", "Git::Set-CommitStatus", "From=nope", "Commit=abc")]
    [InlineData("--execution 10", "Error: Invalid value of From: Variable or function not found: $Repository", "Error", "Git::Merge-PullRequest", "Id=5", "Head=abc")]
    [InlineData("--execution 10", "Error: Head of pull request 5 is abc, not abd.", "Error", "Git::Merge-PullRequest", "From=shop", "Id=5", "Head=abd")]
    public void FollowsItsChecks(string context, string expected, string status, params string[] operation)
    {
        // The last line carries the status: Error where the operation reports its check, Faulted
        // for provider 99, an unknown source provider name, and an Evil entry outside the target.
        var output = this.Operation(this.Data(), context, operation);
        Assert.Contains(expected, output);
        Assert.EndsWith("Status: " + status, output);
    }

    /// <summary>A second deploy writes only what changed: a file of the same size and time is kept, one the artifact lacks
    /// goes unless DoNotClearTarget, in the per-file and the optimized transfer alike; TransferAll rewrites all.</summary>
    [Theory]
    [InlineData("TWO", "(none)")]
    [InlineData("TWO", "(none)", "OptimizedFileTransfer=true")]
    [InlineData("TWO", "stale", "DoNotClearTarget=true")]
    [InlineData("two", "(none)", "TransferAll=true")]
    public void DeploysOnlyWhatChanged(string y, string stale, params string[] arguments)
    {
        // The first deploy writes build 1's Site into out. y.txt is then rewritten with TWO, the
        // same length as two, and given back its deployed time, so its size and time match the
        // artifact.
        var data = this.Data();
        this.Operation(data, Shop, "Deploy-Artifact", "Name=Site", "To={root}/out");
        var target = Path.Combine(this.root, "out", "y.txt");
        var time = File.GetLastWriteTimeUtc(target);
        this.Write("out/y.txt", "TWO");
        File.SetLastWriteTimeUtc(target, time);
        // A file the artifact lacks, kept only under DoNotClearTarget.
        this.Write("out/stale.txt", "stale");
        Assert.EndsWith("Status: Normal", this.Operation(data, Shop, new[] { "Deploy-Artifact", "Name=Site", "To={root}/out" }.Concat(arguments).ToArray()));
        // y.txt keeps TWO unless TransferAll rewrites it, stale.txt goes unless DoNotClearTarget
        // is set, and a/x.txt is present in every case.
        Assert.Equal((y, stale, "one"), (this.Text("out/y.txt"), this.Text("out/stale.txt"), this.Text("out/a/x.txt")));
    }

    /// <summary>The build is the context's, a number, or the release's latest; a zip deploy names the file after the artifact
    /// or as given.</summary>
    [Theory]
    [InlineData("out/y.txt", "two")]
    [InlineData("out/y.txt", "new", "Build=latest", "Release=2.0")]
    [InlineData("out/y.txt", "new", "Build=2")]
    [InlineData("out/Site.zip", "exists", "DeployAsZipFile=true")]
    [InlineData("out/pkg.zip", "exists", "DeployAsZipFile=pkg")]
    public void FindsTheArtifact(string file, string expected, params string[] arguments)
    {
        // Without Build, the context's build 1 supplies two; Build=latest or Build=2 supplies
        // build 2's new. DeployAsZipFile=true names the zip after the artifact (Site.zip), while
        // any other value becomes the file name with .zip.
        Assert.EndsWith("Status: Normal", this.Operation(this.Data(), Shop, new[] { "Deploy-Artifact", "Name=Site", "To={root}/out" }.Concat(arguments).ToArray()));
        // A zip case is compared as exists or (none), not by its content.
        Assert.Equal(expected, file.EndsWith(".zip") && File.Exists(Path.Combine(this.root, file)) ? "exists" : this.Text(file));
    }

    /// <summary>Built-in issues are closed (with the closing build) only where the application allows them, and only the open
    /// ones; the tracker's issues are those of the application's categories and, for a comment, of the status asked for.</summary>
    [Fact]
    public void ClosesAndCommentsTheRightIssues()
    {
        // The first close of Shop closes built-in issue 1 with build 1 and logs the count; the
        // second finds nothing open. Issue 2 is not built-in and stays open, and Portal, whose
        // application does not allow built-in issues, leaves issue 3 open.
        var data = this.Data();
        Assert.Contains("Information: 1 BuildMaster issues closed.", this.Operation(data, Shop, "Close-Issues"));
        Assert.DoesNotContain("BuildMaster issues", this.Operation(data, Shop, "Close-Issues"));
        Assert.Equal("True, False, False", Store(data, "$.Issues[*].Closed_Indicator"));
        Assert.Equal("1", Store(data, "$.Issues[0].Closed_Build_Number"));
        this.Operation(data, "--app Portal --release 2.0", "Close-Issues");
        Assert.Equal("True, False, False", Store(data, "$.Issues[*].Closed_Indicator"));

        // A fresh store for the comment checks. Status compares without regard to case but keeps
        // spaces: 'resolved ' matches nothing and RESOLVED matches T-2. For Portal a blank status
        // matches both web issues, and open matches T-1 only.
        data = this.Data();
        Assert.Contains("Information: Description text appended to 0 issues.", this.Operation(data, Shop, "Add-Issue-Comment", "Text=x", "Status='resolved '"));
        Assert.Contains("Information: Description text appended to 1 issues.", this.Operation(data, Shop, "Add-Issue-Comment", "Text=x", "Status=RESOLVED"));
        Assert.Contains("Information: Comment added to 2 issues.", this.Operation(data, "--app Portal --release 2.0", "Add-Issue-Comment", "Text=x", "Status=' '"));
        Assert.Contains("Information: Comment added to 1 issues.", this.Operation(data, "--app Portal --release 2.0", "Add-Issue-Comment", "Text=y", "Status=open"));
    }

    /// <summary>Getting source clears the target first unless ClearTarget is false; a label or tag already made is not
    /// overwritten.</summary>
    [Fact]
    public void GetsAndLabelsSource()
    {
        // A file already in wd/SRC shows whether the target was cleared: ClearTarget=false keeps
        // it and the default removes it.
        var data = this.Data();
        this.Write("wd/SRC/old.txt", "old");
        this.Operation(data, "--workdir {root}/wd", "Get-Latest-Source", "Provider=Repo", "From=trunk", "ClearTarget=false");
        Assert.Equal(("old", "r1"), (this.Text("wd/SRC/old.txt"), this.Text("wd/SRC/f.txt")));
        this.Operation(data, "--workdir {root}/wd", "Get-Latest-Source", "Provider=Repo", "From=trunk");
        Assert.Equal(("(none)", "r1"), (this.Text("wd/SRC/old.txt"), this.Text("wd/SRC/f.txt")));

        // v1 already exists, so the label is not made again and its older f.txt remains.
        Assert.Contains("Already exists: ", this.Operation(data, "", "Apply-Label", "Provider=Repo", "Label=v1", "From=trunk"));
        Assert.Equal("old", this.Text("repo.labels/v1/trunk/f.txt"));
    }

    /// <summary>Source control operations suggest the source control providers, git operations the repository connections.</summary>
    [Theory]
    [InlineData("GetLatestOperation.ProviderName", "Repo|Plain")]
    [InlineData("MergePullRequestOperation.ResourceName", "shop|plain")]
    public void SuggestsNames(string property, string expected) =>
        Assert.Equal(expected.Replace("|", Environment.NewLine), Run("--data", this.Data(), "list", property));

    /// <summary>A blank status is derived from the execution so far (a warning still counts as success, with its own
    /// description); a status given is sent with Description. The identity given replaces the connection's.</summary>
    [Theory]
    [InlineData("Git::Set-CommitStatus(From: shop, Commit: abc);", "success #10 completed.")]
    [InlineData("Deploy-Artifact(Name: Site, Build: latest, To: out); Git::Set-CommitStatus(From: shop, Commit: abc);", "success #10 completed with warnings.")]
    [InlineData("Git::Set-CommitStatus(From: shop, Commit: abc, Status: pending);", "pending #10 in progress...")]
    [InlineData("Git::Set-CommitStatus(From: shop, Commit: abc, Status: failure, Description: broke);", "failure broke")]
    public void SetsTheCommitStatus(string script, string expected)
    {
        // The script runs through OSExec in Shop build 1, execution 10, and a blank status is
        // derived from that execution. In the second case the deploy before Set-CommitStatus
        // leaves a warning, so the status stays success but the description says with warnings.
        var data = this.Data();
        Assert.DoesNotContain("Status: Error", this.Operation(data, Shop + " --execution 10 --workdir {root}/wd", "OSExec", $"ScriptText='{script}'"));
        // CommitStatuses[0] is the first status sent to this store.
        Assert.Equal(expected, Store(data, "$.CommitStatuses[0].Status") + " " + Store(data, "$.CommitStatuses[0].Description"));
    }

    [Fact]
    public void MergesWithTheIdentityGiven()
    {
        // Id 6 belongs to acme/other, so Repository=other points the shop connection at that
        // repository, and UserName and Password replace the connection's bot identity. The store
        // then records squash and ann.
        var data = this.Data();
        Assert.EndsWith("Status: Normal", this.Operation(data, "--execution 10", "Git::Merge-PullRequest", "From=shop", "Id=6", "Head=def", "Repository=other", "UserName=ann", "Password=pw", "Method=squash"));
        Assert.Equal("merged squash ann", Store(data, "$.PullRequests[1].State") + " " + Store(data, "$.PullRequests[1].Merge_Method") + " " + Store(data, "$.PullRequests[1].MergedBy_User"));
    }

    /// <summary>An execution acquires a free server of the role (again the same one), $AcquiredServers lists it, another
    /// execution waits for the pool and is served when the first releases.</summary>
    [Fact]
    public void PoolsServers()
    {
        var data = this.Data();
        // Acquiring twice with the same token in execution 10 returns web01 again without waiting;
        // web01 is the only server with role web.
        Assert.Contains("Information: Acquired server web01.", this.Operation(data, "--execution 10", "Acquire-Server", "Token=pool1", "Role=web"));
        Assert.Contains("Information: Acquired server web01.", this.Operation(data, "--execution 10", "Acquire-Server", "Token=pool1", "Role=web"));
        // The function lists the acquired servers of role web as an @(...) list.
        Assert.Equal("@(web01)", Run("--data", data, "function", "AcquiredServers", "web"));

        // The waiter saves its own copy of the data, so that its run and the releasing one never write the same file.
        var waiterData = this.Data();
        // Execution 11 asks for the same token and role while web01 is held, so its run must not
        // finish within 500 ms.
        var waiter = Task.Run(() => this.Operation(waiterData, "--execution 11", "Acquire-Server", "Token=pool1", "Role=web"));
        Assert.False(waiter.Wait(500));
        // A run with no execution and a 0.5 second timeout also waits for the pool and is
        // canceled, which ends the run with this error.
        Assert.Contains("Error: The execution was canceled.", this.Operation(data, "--timeout 0.5", "Acquire-Server", "Token=pool1", "Role=web"));
        // Releasing for execution 10 frees web01, and the waiting run must then acquire it within
        // 5 seconds.
        this.Operation(data, "--execution 10", "Release-Server", "Token=pool1");
        Assert.True(waiter.Wait(5000));
        Assert.Contains("Information: Acquired server web01.", waiter.Result);
        Assert.Equal("@(web01)", Run("--data", data, "function", "AcquiredServers", "web"));

        // Releases for execution 11 and then with no execution; after that no server of the role
        // is listed as acquired.
        this.Operation(data, "--execution 11", "Release-Server", "Token=pool1");
        this.Operation(data, "", "Release-Server", "Token=pool1");
        Assert.Equal("@()", Run("--data", data, "function", "AcquiredServers", "web"));
    }
}
