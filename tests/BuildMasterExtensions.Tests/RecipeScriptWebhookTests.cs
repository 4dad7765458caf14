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

    private const string GitHubPush = """{"ref":"refs/heads/feature/x","repository":{"name":"acc","full_name":"org/acc"},"head_commit":{"id":"abc","message":"fix"},"compare":"http://c"}""";
    private const string GitLabPush = """{"object_kind":"push","ref":"refs/heads/main","repository":{"name":"acc"},"commits":[{"id":"def","message":"m","author":{"name":"ann"}}],"project":{"namespace":"org"}}""";

    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    private static string Body(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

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
        var data = Data(Json);
        Assert.Equal(Lines(new[] { "HTTP 200" }.Concat(expected).ToArray()),
            Run("--data", data, "webhook", webhook, "--body", Body(push), signed ? Signature(push) : "X-Gitlab-Token=tok"));
        var store = JObject.Parse(File.ReadAllText(data));
        Assert.Equal(2, (int)store["Builds"].Last["Build_Id"]);
        Assert.Single(store["Webhooks"], w => w["LastRun_Date"] != null);
    }

    [Theory]
    [InlineData("hub", GitHubPush, "", "HTTP 401: This endpoint requires a secret token.")]
    [InlineData("hub", GitHubPush, "X-Hub-Signature=sha1=6f0d8cf5f6a36f2cb07cbd09e6c6d6a78a8c4f3a", "HTTP 403: Incorrect secret token.")]
    [InlineData("open", "{not json", "", "HTTP 400: Invalid JSON: ")]
    [InlineData("open", "", "", "HTTP 400: Missing JSON payload in request.")]
    [InlineData("lab", GitLabPush, "", "HTTP 401: This endpoint requires a secret token.")]
    [InlineData("lab", GitLabPush, "X-Gitlab-Token=TOK", "HTTP 403: Incorrect secret token.")]
    [InlineData("lab", GitHubPush, "X-Gitlab-Token=tok", "HTTP 400: This endpoint only supports GitLab \"push\" events. Event type received was: ")]
    [InlineData("nope", GitHubPush, "", "error: No such webhook: nope")]
    public void BadRequestsStartNothing(string webhook, string body, string header, string expected)
    {
        var data = Data(Json);
        var output = Run(new[] { "--data", data, "webhook", webhook, "--body", Body(body) }.Concat(header == "" ? new string[0] : new[] { header }).ToArray());
        Assert.StartsWith(expected, output);
        Assert.Single(JObject.Parse(File.ReadAllText(data))["Builds"]);
    }

    [Theory]
    [InlineData("""{"ref":"refs/tags/v1"}""")]
    [InlineData("""{"ref":"refs/heads/main","head_commit":null}""")]
    public void OnlyBranchPushesBuildAndOnlyPresentValuesAreWritten(string push)
    {
        var data = Data(Json);
        var output = Run("--data", data, "webhook", "hub", "--body", Body(push), Signature(push));
        Assert.Equal(push.Contains("tags") ? "HTTP 200" : Lines("HTTP 200", "created: build 2 of release 1.1 (execution 1, plan Build)", "Branch = main", "GitHub = %(Ref: refs/heads/main)"), output);
    }

    [Theory]
    [InlineData("PublicKey=AQID", "<pre style=\"line-height: 150%;\">ssh-rsa AQID</pre>")]
    [InlineData("PublicKey=", null)]
    public void PrivateKeyCredentialsEditorShowsThePublicKeyAndReadsBackTheUserName(string publicKey, string line)
    {
        var output = Run("--data", Data(Json), "edit", "PrivateKeyCredentials", "UserName=ann", publicKey, "PrivateKey=BAUG", "--post", "ctl00$ctl01=bob");
        Assert.Contains("<input type=\"text\" name=\"ctl00$ctl01\" value=\"ann\">", output);
        Assert.Equal(line != null, output.Contains("Public key:"));
        Assert.True(line == null || output.Contains(line));
        Assert.DoesNotContain("BAUG", output);
        Assert.EndsWith(Lines("PrivateKey=", "PublicKey=", "UserName=bob"), output);
    }

    private const string Language = "OtterScript (.otter, syntax otterscript): called by OSCallOperation; parameters Supported, Required; icon image/svg+xml, 85 bytes";

    [Theory]
    [InlineData("##AH:Description Greets\n##AH:Parameter $Name = world\n##AH:Parameter out $Result?\nLog-Information $Name;", Language, "Description: Greets", "Parameter: $Name = world", "Parameter: out $Result?")]
    [InlineData("##AH:description lower\n##AH:Parameter 1bad\n##AH:Parameter $A\n", Language, "Parameter: $A", "Warning: ##AH #1 format error: Invalid parameter declaration: 1bad")]
    [InlineData("##AH:Description d\n(((", Language, "Error: Invalid statement: (((")]
    public void OtterScriptLanguageReadsTheHeaders(string script, params string[] expected) =>
        Assert.Equal(Lines(expected), Run("--data", Data(Json), "script", "OtterScriptLanguage", Body(script)));

    [Theory]
    [InlineData("#!/bin/sh\necho \"$1 $2\"\necho\necho \"   \"\n", "Information: -who world", "Information:    ", "Exit: 0 (success)")]
    [InlineData("#!/bin/sh\nnosuchcommand\necho \"   \" >&2\nexit 3\n", "Error: 2: nosuchcommand: not found", "Exit: 3 (failure)")]
    public void ShellScriptTypeRunsTheScriptOnThisMachine(string script, params string[] expected) =>
        Assert.Equal(Lines(expected), Run("--data", Data(Json), "script", "ShellScriptType", Body(script), "who=world"));
}
