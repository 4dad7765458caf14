/*
 * Drives the bmhost command line with seeded JSON stores and checks its printed output and the
 * data file it rewrites. The webhook tests post GitHub and GitLab push bodies that are written to
 * temporary files, with or without a signature or token header. They check that a valid push
 * creates exactly one build and that refused requests create none. The other tests cover a
 * credentials editor, script-header parsing, shell execution and application recipes. Each run
 * works on its own copy of the store, which the tests read back after the run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Webhooks, credentials, the OtterScript language, script types and recipes, through bmhost.</summary>
public class RecipeScriptWebhookTests
{
    /// <summary>
    /// Webhook 1 is a signed GitHub hook with a plan name, webhook 2 is a GitLab hook checked by
    /// token, and webhook 3 is a GitHub hook with no token. Release 1.1 already holds build 1, so a
    /// successful push creates build 2.
    /// </summary>
    private const string Json = """
    {
      "Applications": [ { "Application_Id": 5, "Application_Name": "Accounts", "Active_Indicator": true } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 5, "Release_Number": "1.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Deployed" },
                    { "Release_Id": 2, "Application_Id": 5, "Release_Number": "1.1", "Release_Sequence": 2, "ReleaseStatus_Name": "Active" } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "Webhooks": [
        { "Webhook_Id": 1, "Webhook_Name": "hub", "Application_Id": 5, "Plan_Name": "Build",
          "Webhook_Configuration": "<Privobex.BuildMaster.Extensibility.Webhooks.GitHubWebhook Assembly=\"BuildMasterExtensions\" SecretToken=\"s3cret\"/>" },
        { "Webhook_Id": 2, "Webhook_Name": "lab", "Application_Id": 5, "CreateVariables_Indicator": true,
          "Webhook_Configuration": "<Privobex.BuildMaster.Extensibility.Webhooks.GitLabWebhook Assembly=\"BuildMasterExtensions\" SecretToken=\"tok\"/>" },
        { "Webhook_Id": 3, "Webhook_Name": "open", "Application_Id": 5,
          "Webhook_Configuration": "<Privobex.BuildMaster.Extensibility.Webhooks.GitHubWebhook Assembly=\"BuildMasterExtensions\"/>" } ]
    }
    """;

    /// <summary>
    /// Its ref is a branch under refs/heads whose name itself contains a slash, so the expected
    /// Branch value shows that only the prefix is dropped.
    /// </summary>
    private const string GitHubPush = """{"ref":"refs/heads/feature/x","repository":{"name":"acc","full_name":"org/acc"},"head_commit":{"id":"abc","message":"fix"},"compare":"http://c"}""";
    /// <summary>
    /// This GitLab-shaped body has no head_commit, so the expected HeadCommit message comes from
    /// its commits array.
    /// </summary>
    private const string GitLabPush = """{"object_kind":"push","ref":"refs/heads/main","repository":{"name":"acc"},"commits":[{"id":"def","message":"m","author":{"name":"ann"}}],"project":{"namespace":"org"}}""";

    /// <summary>
    /// Joins lines with the platform newline, so the expectations match bmhost's line-by-line
    /// output on any OS.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    private static string Body(string text)
    {
        // bmhost takes the request body as a file path, so every body, including an empty one,
        // goes through a fresh temporary file.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds the GitHub signature header: a lowercase hex HMAC-SHA1 of the UTF-8 body, keyed by
    /// the UTF-8 secret. The default secret matches the hub webhook's configured token, so the
    /// signature verifies only when it is computed over the exact bytes that are posted.
    /// </summary>
    private static string Signature(string body, string secret = "s3cret") =>
        "X-Hub-Signature=sha1=" + string.Concat(new HMACSHA1(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes(body)).Select(b => b.ToString("x2")));

    [Theory]
    [InlineData("hub", GitHubPush, true, "created: build 2 of release 1.1 (execution 1, plan Build)", "Branch = feature/x", "Repository = acc", "CommitHash = abc",
        "GitHub = %(HeadCommit: %(Message: fix), Ref: refs/heads/feature/x, Repository: %(FullName: org/acc), Compare: http://c)")]
    [InlineData("GitLabWebhook", GitLabPush, false, "created: build 2 of release 1.1 (execution 1)", "Branch = main", "Repository = acc", "CommitHash = def",
        "GitLab = %(Ref: refs/heads/main, HeadCommit: %(Message: m), UserName: ann, Project: %(Namespace: org))")]
    [InlineData("open", GitHubPush, false, "created: build 2 of release 1.1 (execution 1)")]
    public void PushesStartBuilds(string webhook, string push, bool signed, params string[] expected)
    {
        // Each test gets its own data file, so the builds created here cannot collide with those
        // of other cases.
        var data = Data(Json);
        // Every successful response starts with HTTP 200, followed by the creation line and any
        // variable lines. Unsigned cases send the GitLab token header instead of a signature. The
        // second case names the webhook by its type name rather than "lab" and still expects a
        // build.
        Assert.Equal(Lines(new[] { "HTTP 200" }.Concat(expected).ToArray()),
            Run("--data", data, "webhook", webhook, "--body", Body(push), signed ? Signature(push) : "X-Gitlab-Token=tok"));
        var store = JObject.Parse(File.ReadAllText(data));
        // The new build is appended after the seeded build 1, so the last Build_Id is 2.
        Assert.Equal(2, (int)store["Builds"].Last["Build_Id"]);
        // Exactly one webhook gains a LastRun_Date, so running one hook does not stamp the others.
        Assert.Single(store["Webhooks"], w => w["LastRun_Date"] != null);
    }

    [Theory]
    [InlineData("hub", GitHubPush, "", "HTTP 401: This endpoint requires a secret token.")]
    [InlineData("hub", GitHubPush, "X-Hxl-Yemczcdxo=tgq4=0a7v9xt4u2g55f2jz39lug69c2i1f9t09p0h0b6k", "HTTP 403: Incorrect secret token.")]
    [InlineData("open", "{not json", "", "HTTP 400: Invalid JSON: ")]
    [InlineData("open", "", "", "HTTP 400: Missing JSON payload in request.")]
    [InlineData("lab", GitLabPush, "", "HTTP 401: This endpoint requires a secret token.")]
    [InlineData("lab", GitLabPush, "X-Gitlab-Token=TOK", "HTTP 403: Incorrect secret token.")]
    [InlineData("lab", GitHubPush, "X-Gitlab-Token=tok", "HTTP 400: This endpoint only supports GitLab \"push\" events. Event type received was: ")]
    [InlineData("nope", GitHubPush, "", "error: No such webhook: nope")]
    public void BadRequestsStartNothing(string webhook, string body, string header, string expected)
    {
        var data = Data(Json);
        // An empty header argument is left out entirely, so the 401 cases send no signature or
        // token at all.
        var output = Run(new[] { "--data", data, "webhook", webhook, "--body", Body(body) }.Concat(header == "" ? new string[0] : new[] { header }).ToArray());
        // StartsWith is used because the invalid-JSON and wrong-event messages end in text that
        // comes from the parser or the payload.
        Assert.StartsWith(expected, output);
        // A refused request leaves only the seeded build in the store.
        Assert.Single(JObject.Parse(File.ReadAllText(data))["Builds"]);
    }

    [Theory]
    [InlineData("""{"ref":"refs/tags/v1"}""")]
    [InlineData("""{"ref":"refs/heads/main","head_commit":null}""")]
    public void OnlyBranchPushesBuildAndOnlyPresentValuesAreWritten(string push)
    {
        var data = Data(Json);
        var output = Run("--data", data, "webhook", "hub", "--body", Body(push), Signature(push));
        // A tag ref yields HTTP 200 with no build. A branch push whose head_commit is null still
        // builds, but prints only Branch and a GitHub variable holding Ref, with no Repository or
        // CommitHash lines. Each body is signed separately.
        Assert.Equal(push.Contains("tags") ? "HTTP 200" : Lines("HTTP 200", "created: build 2 of release 1.1 (execution 1, plan Build)", "Branch = main", "GitHub = %(Ref: refs/heads/main)"), output);
    }

    [Theory]
    [InlineData("PublicKey=AQID", "<pre style=\"line-height: 150%;\">ssh-rsa AQID</pre>")]
    [InlineData("PublicKey=", null)]
    public void PrivateKeyCredentialsEditorShowsThePublicKeyAndReadsBackTheUserName(string publicKey, string line)
    {
        // The editor is loaded with the three properties, and then the user name control is posted
        // as bob, so the output shows both the rendered form and the values read back.
        var output = Run("--data", Data(Json), "edit", "PrivateKeyCredentials", "UserName=ann", publicKey, "PrivateKey=BAUG", "--post", "ctl00$ctl01=bob");
        // The text box shows the stored user name, not the posted one.
        Assert.Contains("<input type=\"text\" name=\"ctl00$ctl01\" value=\"ann\">", output);
        // The "Public key:" block appears only when the public key is non-empty.
        Assert.Equal(line != null, output.Contains("Public key:"));
        Assert.True(line == null || output.Contains(line));
        // The private key value must never be echoed in the rendered form.
        Assert.DoesNotContain("BAUG", output);
        // The read-back properties come last, in the order PrivateKey, PublicKey, UserName, and
        // both key fields come back empty.
        Assert.EndsWith(Lines("PrivateKey=", "PublicKey=", "UserName=bob"), output);
    }

    /// <summary>
    /// The script verb prints this language description line first.
    /// </summary>
    private const string Language = "OtterScript (.otter, syntax otterscript): called by OSCallOperation; parameters Supported, Required; icon image/svg+xml, 85 bytes";

    /// <summary>
    /// In the first case, the description and both parameter headers are echoed. In the second, a
    /// lower-case "description" header is not echoed, and an unparsable parameter gives a warning
    /// while the valid $A is kept. In the third, a syntax error prints only an Error line and
    /// suppresses the header output.
    /// </summary>
    [Theory]
    [InlineData("##AH:Description Greets\n##AH:Parameter $Name = world\n##AH:Parameter out $Result?\nLog-Information $Name;", Language, "Description: Greets", "Parameter: $Name = world", "Parameter: out $Result?")]
    [InlineData("##AH:description lower\n##AH:Parameter 1bad\n##AH:Parameter $A\n", Language, "Parameter: $A", "Warning: ##AH #1 format error: Invalid parameter declaration: 1bad")]
    [InlineData("##AH:Description d\n(((", Language, "Error: Invalid statement: (((")]
    public void OtterScriptLanguageReadsTheHeaders(string script, params string[] expected) =>
        Assert.Equal(Lines(expected), Run("--data", Data(Json), "script", "OtterScriptLanguage", Body(script)));

    /// <summary>
    /// The script receives who=world as "-who world", so $1 is "-who" and $2 is "world". Empty
    /// stdout lines are dropped, but a whitespace-only stdout line is kept. A whitespace-only
    /// stderr line produces nothing, a non-zero exit is reported as failure, and the error wording
    /// depends on the machine's /bin/sh.
    /// </summary>
    [Theory]
    [InlineData("#!/bin/sh\necho \"$1 $2\"\necho\necho \"   \"\n", "Information: -who world", "Information:    ", "Exit: 0 (success)")]
    [InlineData("#!/bin/sh\nnosuchcommand\necho \"   \" >&2\nexit 3\n", "Error: 2: nosuchcommand: not found", "Exit: 3 (failure)")]
    public void ShellScriptTypeRunsTheScriptOnThisMachine(string script, params string[] expected) =>
        Assert.Equal(Lines(expected), Run("--data", Data(Json), "script", "ShellScriptType", Body(script), "who=world"));

    /// <summary>
    /// Builds 1 and 3 are Rejected and build 2 is Active. Server 4 is a group (type G) with no
    /// agent configuration, which makes its entry empty in the column checks below.
    /// </summary>
    private const string RecipeJson = """
    {
      "ApplicationGroups": [ { "ApplicationGroup_Id": 1, "ApplicationGroup_Name": "Web" } ],
      "Applications": [ { "Application_Id": 7, "Application_Name": "Shop", "Active_Indicator": true },
                        { "Application_Id": 8, "Application_Name": "Blog", "Active_Indicator": true } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Test" }, { "Environment_Id": 2, "Environment_Name": "Prod" } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 7, "Release_Number": "1.0", "Release_Sequence": 1 },
                    { "Release_Id": 2, "Application_Id": 8, "Release_Number": "2.0", "Release_Sequence": 1 } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 1, "Build_Number": "1", "BuildStatus_Name": "Rejected" },
                  { "Build_Id": 2, "Release_Id": 1, "Build_Number": "2", "BuildStatus_Name": "Active" },
                  { "Build_Id": 3, "Release_Id": 2, "Build_Number": "1", "BuildStatus_Name": "Rejected" } ],
      "Artifacts": [ { "Build_Id": 1, "Artifact_Name": "Web" }, { "Build_Id": 1, "Artifact_Name": "Db" }, { "Build_Id": 2, "Artifact_Name": "Web" }, { "Build_Id": 3, "Artifact_Name": "Web" } ],
      "Servers": [
        { "Server_Id": 1, "Server_Name": "local", "ServerType_Code": "S", "Active_Indicator": true,
          "Agent_Configuration": "<Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent Assembly=\"BuildMasterExtensions\" HostName=\"h1\" PortNumber=\"81\" AgentSecurityToken=\"t1\"/>" },
        { "Server_Id": 2, "Server_Name": "soapy", "ServerType_Code": "S", "Active_Indicator": true,
          "Agent_Configuration": "<Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent Assembly=\"BuildMasterExtensions\" HostName=\"h2\" PortNumber=\"82\" AgentSecurityToken=\"t2\" UseHttps=\"True\"/>" },
        { "Server_Id": 3, "Server_Name": "tcpy", "ServerType_Code": "S", "Active_Indicator": true,
          "Agent_Configuration": "<Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent Assembly=\"BuildMasterExtensions\" HostName=\"h3\" PortNumber=\"83\" SecurityToken=\"t3\"/>" },
        { "Server_Id": 4, "Server_Name": "farm", "ServerType_Code": "G", "Active_Indicator": true } ]
    }
    """;

    /// <summary>Runs the recipe from bmhost, or (a new application) behind the licence check that refuses it there.</summary>
    private static (string Output, JObject Store) Recipe(string args, string json = RecipeJson, bool behindTheCheck = false)
    {
        var data = Data(json);
        // Arguments are split on single spaces, so recipe property values here cannot contain
        // spaces.
        var output = behindTheCheck ? RunRecipe(data, args.Split(' ')) : Run(new[] { "--data", data, "recipe" }.Concat(args.Split(' ')).ToArray());
        // The store is re-read after the run, so callers see what the recipe saved.
        return (output, JObject.Parse(File.ReadAllText(data)));
    }

    /// <summary>
    /// Joins a column's values with commas. A missing table gives "", and a row without the column
    /// gives an empty entry. For example, three updated servers and one group produce
    /// "ForcingUpdate,ForcingUpdate,ForcingUpdate,".
    /// </summary>
    private static string Column(JObject store, string table, string column) => string.Join(",", (store[table] ?? new JArray()).Select(r => (string)r[column]));

    [Fact]
    public void EmptyApplicationRecipeCreatesOnlyTheApplication() =>
        Assert.Equal(Lines("Applications: {\"Application_Name\":\"Cart\",\"ApplicationGroup_Id\":1,\"Active_Indicator\":true,\"ReleaseNumber_Scheme_Name\":null,\"Application_Id\":9}",
            "Redirect: /applications/9/application-health"), Recipe("EmptyApplicationRecipe ApplicationName=Cart ApplicationGroup=Web", behindTheCheck: true).Output);

    /// <summary>The stand-in holds no licence: from bmhost every new application is refused (the form shows why), whatever
    /// Configuration row names a limit, and nothing is saved.</summary>
    [Theory]
    [InlineData("EmptyApplicationRecipe ApplicationName=Cart", "")]
    [InlineData("StandardApplicationRecipe ApplicationName=Cart ReleaseNumberScheme=MajorMinor", "")]
    [InlineData("SimpleWebsiteRecipe ApplicationName=Cart WorkflowName=Flow", "")]
    [InlineData("StandardApplicationRecipe ApplicationName=Cart", "\"Configuration\": [ { \"Key_Name\": \"Licensing.MaxApplications\", \"Value_Text\": \"99\" } ], ")]
    public void NewApplicationsAreRefusedWithoutALicence(string args, string configuration)
    {
        // The optional Configuration array is spliced in just before ApplicationGroups. The html
        // path receives the rendered form, and the StringWriter captures the console output.
        var (data, html, output) = (Data(RecipeJson.Replace("\"ApplicationGroups\"", configuration + "\"ApplicationGroups\"")), Path.GetTempFileName(), new StringWriter());
        var before = File.ReadAllText(data);
        // BmHost.Run is called directly so that the exit code, 1, can be checked and --html can be
        // passed.
        Assert.Equal(1, Privobex.Host.BmHost.Run(new[] { "--data", data, "recipe" }.Concat(args.Split(' ')).Concat(new[] { "--html", html }).ToArray(), output));
        Assert.Equal("Error: You have reached the maximum number of applications as permitted by the license.", output.ToString().Trim());
        Assert.Contains("<div class=\"info-box error\">You have reached the maximum number of applications as permitted by the license.</div>", File.ReadAllText(html));
        // A byte-for-byte comparison proves that the refused recipe wrote nothing to the store.
        Assert.Equal(before, File.ReadAllText(data));
    }

    /// <summary>
    /// With two environments, there is one step and one plan per environment. Plan 1 gets five
    /// action groups and plan 2 gets three. The single promotion requirement is on environment 2.
    /// An empty store produces no steps, plans or requirements, but still produces the 0.1 setup
    /// release.
    /// </summary>
    [Theory]
    [InlineData(RecipeJson, "1,2", "1,2", "1,1,1,1,1,2,2,2", "2", "0.1")]
    [InlineData("{}", "", "", "", "", "0.1")]
    public void StandardApplicationRecipeCreatesAStepAndPlanPerEnvironmentAndASetupRelease(string json, string steps, string plans, string groups, string requirement, string release)
    {
        var (output, store) = Recipe("StandardApplicationRecipe ApplicationName=Cart ReleaseNumberScheme=MajorMinor", json, behindTheCheck: true);
        // The final output line is a redirect with an empty target.
        Assert.Equal("Redirect: ", output.Split('\n').Last());
        Assert.Equal(steps, Column(store, "WorkflowSteps", "Environment_Id"));
        Assert.Equal(plans, Column(store, "WorkflowSteps", "DeploymentPlan_Id"));
        Assert.Equal(groups, Column(store, "DeploymentPlanActionGroups", "DeploymentPlan_Id"));
        Assert.Equal(steps == "" ? "" : "Get Cart Source,Build Cart,Stop Application,Deploy Cart,Start Application,Stop Application,Deploy Cart,Start Application",
            Column(store, "DeploymentPlanActionGroups", "ActionGroup_Name"));
        Assert.Equal(requirement, Column(store, "PromotionRequirements", "Environment_Id"));
        Assert.Equal(requirement == "" ? "" : "All issues are closed.", Column(store, "PromotionRequirements", "Requirement_Description"));
        var app = store["Applications"].Last;
        var setup = store["Releases"].Last;
        // The setup release belongs to the new application and to the workflow that was just
        // created.
        Assert.Equal((release, (int)app["Application_Id"], (int)store["Workflows"].Last["Workflow_Id"]), ((string)setup["Release_Number"], (int)setup["Application_Id"], (int)setup["Workflow_Id"]));
        Assert.Equal("Cart", Column(store, "Deployables", "Deployable_Name").Split(',').Last());
        // The last release deployable points at the Cart deployable the recipe added.
        Assert.Equal((int)store["Deployables"].Last["Deployable_Id"], (int)store["ReleaseDeployables"].Last["Deployable_Id"]);
    }

    [Fact]
    public void ForceServerUpdatesRecipeMarksEveryServerButGroups()
    {
        var (output, store) = Recipe("ForceServerUpdatesRecipe");
        Assert.EndsWith("Redirect: /Administration/Environments/ServerOverview.aspx", output);
        // The group server keeps no status, which leaves the trailing empty entry.
        Assert.Equal("ForcingUpdate,ForcingUpdate,ForcingUpdate,", Column(store, "Servers", "ServerStatus_Code"));
    }

    /// <summary>
    /// The target agent type defaults to TCP unless ctl01 selects soap. Server 1 keeps its agent in
    /// both cases, and the group server has no configuration, so its entry is empty.
    /// </summary>
    [Theory]
    [InlineData("--post ctl00$ctl03=on --post ctl00$ctl02=on", "SoapAgent,TcpAgent,TcpAgent,")]
    [InlineData("--post ctl00$ctl01=soap --post ctl00$ctl02=on", "SoapAgent,SoapAgent,SoapAgent,")]
    public void SwitchAgentTypeRecipeConvertsTheCheckedServersButServer1(string post, string types)
    {
        var (output, store) = Recipe("SwitchAgentTypeRecipe " + post);
        Assert.EndsWith("Redirect: /administration/environments/servers", output);
        // The agent type is the class name just before " Assembly", and a null configuration gives
        // "".
        Assert.Equal(types, string.Join(",", store["Servers"].Select(r => System.Text.RegularExpressions.Regex.Match((string)r["Agent_Configuration"] ?? "", @"(\w+) Assembly").Groups[1].Value)));
        if (types.Contains("Tcp"))
            Assert.Matches("HostName=\"h2\".*SecurityToken=\"t2\" UseSsl=\"True\"", (string)store["Servers"][1]["Agent_Configuration"]);
    }

    [Theory]
    [InlineData("", false, true, false)]
    [InlineData("--post ctl00$ctl01=7", false, true, true)]
    public void PurgeArtifactsRecipeDeletesTheFoldersOfRejectedBuilds(string post, bool rejected, bool active, bool otherApplication)
    {
        // Folders are laid out as application/release/build. 7/1.0/1 is Shop's rejected build,
        // 7/1.0/2 is its active build, and 8/2.0/1 is Blog's rejected build.
        var folders = new[] { "7/1.0/1", "7/1.0/2", "8/2.0/1" }.Select(f => Path.Combine(Privobex.BuildMaster.CoreConfig.ArtifactsBasePath, f)).ToArray();
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Web.zip"), "zip");
        }
        // Trim drops the trailing space when there is no post, since splitting on ' ' would
        // otherwise pass an empty argument.
        Recipe(("PurgeArtifactsRecipe " + post).Trim());
        // With no application posted, both rejected builds' folders go. Posting application 7
        // limits the purge to Shop, so Blog's folder stays.
        Assert.Equal(new[] { rejected, active, otherApplication }, folders.Select(Directory.Exists));
    }
}
