/*
 * Tests for notifiers and triggers. `Raise` copies the shared `Json` store, installs a Notifiers
 * array, lets the test edit the store and runs the host's event verb. It returns the output and
 * the store as saved after the event. Mail is checked through the file paths printed after "mail:
 * ", which `RawMails` reads and `Mails` decodes. Triggers that change data are checked in the
 * returned store. `Publish` catches the HTTP request a trigger sends. The last theory covers the
 * edit verb for each type.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Notifiers and triggers, raised from bmhost's event verb, and their editors through the edit verb.</summary>
public class NotifierTests
{
    // Build 3 of Accounts 1.0 was promoted to Integration; its workflow goes on to Testing (bob, and one of QA: cat, must
    // approve; bob has) and Production.
    internal const string Json = """
    {
      "ApplicationGroups": [ { "ApplicationGroup_Id": 1, "ApplicationGroup_Name": "Web" } ],
      "Applications": [ { "Application_Id": 1, "Application_Name": "Accounts", "ApplicationGroup_Id": 1, "Active_Indicator": true,
                          "IssueTracking_Provider_Id": 1, "IssueTracking_CategoryIdList_Text": "<Array><Item>7</Item></Array>" },
                        { "Application_Id": 2, "Application_Name": "Billing", "Active_Indicator": true } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Integration" }, { "Environment_Id": 2, "Environment_Name": "Testing" },
                        { "Environment_Id": 3, "Environment_Name": "Production" } ],
      "Workflows": [ { "Workflow_Id": 1, "Workflow_Name": "Standard" } ],
      "WorkflowSteps": [ { "Workflow_Id": 1, "Environment_Id": 1, "Step_Sequence": 1 }, { "Workflow_Id": 1, "Environment_Id": 2, "Step_Sequence": 2 },
                         { "Workflow_Id": 1, "Environment_Id": 3, "Step_Sequence": 3 } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.0", "Release_Name": "First", "Release_Sequence": 1,
                      "ReleaseStatus_Name": "Active", "Workflow_Id": 1 } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 1, "Build_Number": "3", "Build_Sequence": 3, "BuildStatus_Name": "Active", "CreatedBy_User_Name": "ann" } ],
      "BuildPromotions": [ { "Build_Id": 1, "Environment_Id": 1, "PromotionStatus_Name": "Completed", "PromotedBy_User_Name": "ann" } ],
      "Users": [ { "User_Name": "bob", "Email_Address": "bob@example.test" }, { "User_Name": "cat", "Email_Address": "cat@example.test" } ],
      "UserGroups": [ { "User_Name": "cat", "Group_Name": "QA" } ],
      "PromotionRequirements": [ { "Requirement_Id": 1, "Environment_Id": 2, "RequirementType_Code": "U", "Principal_Name": "bob" },
                                 { "Requirement_Id": 2, "Environment_Id": 2, "RequirementType_Code": "G", "Principal_Name": "QA", "RequiredInGroup_Count": 1 } ],
      "BuildApprovals": [ { "Approval_Id": 5, "Application_Id": 1, "Release_Number": "1.0", "Build_Number": "3", "Environment_Id": 2,
                            "Original_Requirement_Id": 1, "User_Name": "bob" } ],
      "Variables": [ { "Application_Id": 1, "Variable_Name": "Approved", "Variable_Value": "yes" } ],
      "ApplicationStages": [ { "Stage_Id": 1, "Application_Id": 1, "Stage_Sequence": 1 }, { "Stage_Id": 2, "Application_Id": 1, "Stage_Sequence": 2 } ],
      "Providers": [ { "Provider_Id": 1, "Provider_Name": "Tracker", "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.IssueTracking.StoreIssueTracker Assembly='BuildMasterCore'/>" } ]
    }
    """;

    /// <summary>
    /// Event arguments for build 3 of release 1.0 completing promotion to environment 1. The
    /// release-deployed test keeps the first four and swaps in another environment.
    /// </summary>
    internal static readonly string[] Promoted = { "BuildPromotionCompleted", "Application_Id=1", "Release_Number=1.0", "Build_Number=3", "Environment_Id=1" };

    /// <summary>Raises the event on the data with these notifiers (type, owner, configuration); gives the output and the saved store.</summary>
    internal static (string Output, JObject Store) Raise(string notifiers, string[] eventArgs, Action<JObject> edit = null)
    {
        // The store is parsed fresh on every call, so one test's edits never reach another.
        var store = JObject.Parse(Json);
        store["Notifiers"] = JArray.Parse(notifiers);
        // Runs after Notifiers is set, so an edit may change it, and before `Data`, so the edit is
        // in the file the host reads.
        edit?.Invoke(store);
        var data = Data(store.ToString());
        // A new name per call keeps mail from different runs apart. The path is only handed to the
        // host here.
        var mail = Path.Combine(Path.GetTempPath(), "bmhost-mail-" + Guid.NewGuid().ToString("N"));
        var output = Run(new[] { "--data", data, "--mail", mail, "event" }.Concat(eventArgs).ToArray());
        // Re-reads the data file to return what the event handler saved.
        return (output, JObject.Parse(File.ReadAllText(data)));
    }

    /// <summary>The mails the output names, as written.</summary>
    internal static List<string> RawMails(string output) => Regex.Matches(output, @"mail: (.+)").Cast<Match>().Select(m => File.ReadAllText(m.Groups[1].Value.Trim())).ToList();

    /// <summary>The mails the output names, quoted-printable decoded.</summary>
    internal static List<string> Mails(string output) => RawMails(output).Select(m => Regex.Replace(m, @"=\r?\n", "").Replace("=3D", "=")).ToList();

    [Fact]
    public void ApprovalReceivedMailsTheTemplateFilled()
    {
        // The two Configuration rows set the base URL for links and the sender address. Approval 5
        // is for environment 2, which is why the subject names Testing.
        var (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ApprovalReceivedNotifier", "Configuration": { "EmailAddresses": "ops@example.test" } } ]""",
            new[] { "BuildApprovalAdded", "Approval_Id=5" }, s => s["Configuration"] = JArray.Parse("""
                [ { "Key_Name": "System.BaseUrl", "Value_Text": "https://bm.example.test" }, { "Key_Name": "Smtp.FromAddress", "Value_Text": "bm@example.test" } ]
                """));
        var mail = Assert.Single(Mails(output));
        Assert.Contains("From: bm@example.test", mail);
        Assert.Contains("href=\"https://bm.example.test/applications/1/builds/build?", mail);
        Assert.Contains("To: ops@example.test", mail);
        Assert.Contains("Subject: Approval Received for Testing - Accounts Release 1.0 (First), Build 3", mail);
        Assert.Contains("<p>bob approved build 3 of Accounts release 1.0 for promotion to Testing.</p>", mail);
        // The logo is checked as an inline part by its Content-ID. Header case is ignored.
        Assert.Contains("Content-ID: <BuildMasterLogo>", mail, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After promotion to Integration, the next environment is Testing. Testing needs one user's
    /// approval, already given, and one approval from group QA, still missing. The owner in QA is
    /// mailed; the owner who has approved is not. An application or environment filter that misses
    /// the event suppresses the mail; filters matching application 1 and environment 2 keep it.
    /// </summary>
    [Theory]
    [InlineData("cat", "{}", true)]
    [InlineData("bob", "{}", false)]
    [InlineData("cat", """{ "ApplicationId": 2 }""", false)]
    [InlineData("cat", """{ "EnvironmentId": 3 }""", false)]
    [InlineData("cat", """{ "ApplicationId": 1, "EnvironmentId": 2 }""", true)]
    public void ApprovalRequiredMailsOnlyWhenTheOwnersApprovalIsMissingWithinTheFilters(string owner, string filter, bool mailed)
    {
        var configuration = JObject.Parse(filter);
        configuration["EmailAddresses"] = "owner@example.test";
        // The `JObject` is written out as JSON text inside the notifier row.
        var (output, _) = Raise($$"""[ { "Notifier_Id": 1, "Notifier_Type": "ApprovalRequiredNotifier", "Owner_User_Name": "{{owner}}", "Configuration": {{configuration}} } ]""", Promoted);
        Assert.Equal(mailed ? 1 : 0, Mails(output).Count);
        if (mailed)
            Assert.Contains("<h3>Approval Required for Testing</h3>", Mails(output)[0]);
    }

    [Fact]
    public void ApprovalRequiredTriggerRemindsTheUsersWhoseApprovalIsMissing()
    {
        // The trigger has no configured addresses. It mails only the users whose approval is still
        // missing.
        var (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ApprovalRequiredTrigger" } ]""", Promoted);
        var mail = Assert.Single(Mails(output));
        Assert.Contains("To: cat@example.test", mail);
        Assert.DoesNotContain("bob@", mail);

        // With every approval in there is nobody to remind.
        (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ApprovalRequiredTrigger" } ]""", Promoted,
            s => ((JArray)s["BuildApprovals"]).Add(JObject.Parse("""{ "Approval_Id": 6, "Application_Id": 1, "Release_Number": "1.0", "Build_Number": "3", "Environment_Id": 2, "Original_Requirement_Id": 2, "User_Name": "cat" }""")));
        Assert.Empty(Mails(output));
        // The trigger still finishes with "done" when it has nobody to mail.
        Assert.Contains("  done", output);
    }

    /// <summary>
    /// Production, environment 3, is the last workflow step. A mail is expected only when the
    /// promotion is to environment 3 and the release status is Deployed.
    /// </summary>
    [Theory]
    [InlineData("Deployed", 3, true)]
    [InlineData("Deployed", 2, false)]
    [InlineData("Active", 3, false)]
    public void ReleaseDeployedMailsWhenAPromotionToTheFinalEnvironmentLeavesTheReleaseDeployed(string releaseStatus, int environmentId, bool mailed)
    {
        var (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ReleaseDeployedNotifier", "Configuration": { "EmailAddresses": "rel@example.test" } } ]""",
            Promoted.Take(4).Append("Environment_Id=" + environmentId).ToArray(), s => s["Releases"][0]["ReleaseStatus_Name"] = releaseStatus);
        Assert.Equal(mailed ? 1 : 0, Mails(output).Count);
        if (mailed)
            Assert.Contains("Subject: Accounts First Build 3 deployed to Production", Mails(output)[0]);
    }

    [Fact]
    public void AMailNotifierWithoutRecipientsFails()
    {
        // Without EmailAddresses the notifier reports an error and names no mail file.
        var (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ApprovalReceivedNotifier" } ]""", new[] { "BuildApprovalAdded", "Approval_Id=5" });
        Assert.Contains("  error: ", output);
        Assert.Empty(Mails(output));
    }

    /// <summary>
    /// The application has variable Approved=yes. Case 1 expects "approved=YES" to match despite
    /// case, and the build to move from environment 1 to the next step, 2. A from-environment other
    /// than 1, a target other than the next step, a different value or an absent variable each
    /// leave only the original promotion.
    /// </summary>
    [Theory]
    [InlineData("""{ "FromEnvironmentId": 1, "RequiredVariables": [ "approved=YES" ] }""", 2)]
    [InlineData("""{ "FromEnvironmentId": 2 }""", null)]
    [InlineData("""{ "ToEnvironmentId": 3 }""", null)]
    [InlineData("""{ "RequiredVariables": [ "Approved=no" ] }""", null)]
    [InlineData("""{ "RequiredVariables": [ "Missing=yes" ] }""", null)]
    public void AutoPromoteBuildPromotesToTheNextEnvironmentWhenTheFiltersAndVariablesMatch(string configuration, int? promotedTo)
    {
        var (_, store) = Raise($$"""[ { "Notifier_Id": 1, "Notifier_Type": "AutoPromoteBuildTrigger", "Configuration": {{configuration}} } ]""", Promoted);
        // Promotions are read in store order: the seeded environment 1, then any added one.
        var promotions = store["BuildPromotions"].Select(p => (int)p["Environment_Id"]).ToList();
        Assert.Equal(promotedTo == null ? new[] { 1 } : new[] { 1, promotedTo.Value }, promotions);
    }

    /// <summary>
    /// Execution 20 deployed build 3 to Testing and failed. Its one failed action has a level 0
    /// entry and a level 30 entry, which the tests expect as DEBUG and ERROR. Only group member QA
    /// holds Execution_Debug on application 1.
    /// </summary>
    private const string Execution = """
    {
      "BuildExecutions": [ { "Execution_Id": 20, "Application_Id": 1, "Release_Number": "1.0", "Build_Number": "3", "Environment_Id": 2,
                             "ExecutionStatus_Name": "Failed", "CreatedBy_User_Name": "ann", "CreatedOn_Date": "2024-05-01T10:00:00Z",
                             "ExecutionStart_Date": "2024-05-01T10:02:00Z", "ExecutionEnded_Date": "2024-05-01T10:05:00Z", "Initial_BuildExecution_DeploymentPlan_Id": 1 } ],
      "BuildExecution_DeploymentPlanActionGroups": [ { "Execution_Id": 20, "BuildExecution_DeploymentPlan_Id": 1, "Original_DeploymentPlanActionGroup_Sequence": 1,
                                                     "Original_DeploymentPlanActionGroup_Name": "Deploy" } ],
      "BuildExecution_ActionGroupActions": [ { "Execution_Id": 20, "BuildExecution_ActionGroupAction_Id": 7, "BuildExecution_DeploymentPlan_Id": 1,
                                               "Original_DeploymentPlanActionGroup_Sequence": 1, "Original_Action_Sequence": 2, "Attempt_Sequence": 1,
                                               "ExecutionStatus_Name": "Failed", "ExecutionAction_Description": "Copy files" } ],
      "BuildExecution_ActionGroupActionLogEntries": [
        { "Execution_Id": 20, "BuildExecution_ActionGroupAction_Id": 7, "LogEntry_Sequence": 1, "LogEntry_Level": 0, "LogEntry_Text": "copying a.txt" },
        { "Execution_Id": 20, "BuildExecution_ActionGroupAction_Id": 7, "LogEntry_Sequence": 2, "LogEntry_Level": 30, "LogEntry_Text": "Access denied" } ],
      "Privileges": [ { "User_Name": "cat", "Task_Name": "Execution_Debug", "Application_Id": 1 } ]
    }
    """;

    /// <summary>
    /// Cases: an owner without Execution_Debug sees the error but never the debug entry, not even
    /// in the attachment; the owner with it gets the debug entry in the attached log. An owner not
    /// among the store's users gets no mail. A success is mailed only with NotifyOnSuccess, and a
    /// cancel is not mailed even then.
    /// </summary>
    [Theory]
    [InlineData("Failed", "bob", false, "ERROR: Access denied")]
    [InlineData("Failed", "cat", false, "DEBUG: copying a.txt")]
    [InlineData("Failed", "nobody", false, null)]
    [InlineData("Succeeded", "cat", false, null)]
    [InlineData("Succeeded", "cat", true, "** Execution Details **")]
    [InlineData("Canceled", "cat", true, null)]
    public void ExecutionCompletedMailsTheFailureAndItsLogAsTheOwnerMaySeeIt(string status, string owner, bool notifyOnSuccess, string mailed)
    {
        var (output, _) = Raise($$"""
            [ { "Notifier_Id": 1, "Notifier_Type": "ExecutionCompletedNotifier", "Owner_User_Name": "{{owner}}",
                "Configuration": { "EmailAddresses": "ops@example.test", "AttachLog": "OnlyOnFailure", "NotifyOnSuccess": {{(notifyOnSuccess ? "true" : "false")}} } } ]
            """, new[] { "ExecutionComplete", "Execution_Id=20" }, s =>
            {
                // `Merge` adds the execution tables and Privileges to the shared store. Status is
                // set afterwards so it overrides the merged "Failed".
                s.Merge(JObject.Parse(Execution));
                s["BuildExecutions"][0]["ExecutionStatus_Name"] = status;
            });
        Assert.Equal(mailed == null ? 0 : 1, Mails(output).Count);
        if (mailed == null)
            return;
        var mail = Mails(output)[0];
        Assert.Contains($"Subject: Accounts First Build 3 to Testing {status}", mail);
        // AttachLog=OnlyOnFailure, so only a failed run carries the log file.
        Assert.Equal(status == "Failed", mail.Contains("filename=executionlog.txt"));
        // Read from the raw mail because base64 lines can end in "=" padding, which the soft-break
        // removal in `Mails` would delete. The lazy match stops at the next "--" MIME boundary.
        // `Convert.FromBase64String` skips the whitespace inside.
        var attachment = status == "Failed" ? Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(RawMails(output)[0], @"filename=executionlog.txt\s+([A-Za-z0-9+/=\s]+?)\s+--").Groups[1].Value)) : null;
        if (mailed.StartsWith("ERROR"))
        {
            Assert.Contains("ERROR: Access denied", mail);
            // When there is no attachment it is null, and the concatenation is just the mail.
            Assert.DoesNotContain("copying a.txt", mail + attachment);
        }
        else if (mailed.StartsWith("DEBUG"))
            Assert.Contains("    DEBUG: copying a.txt", attachment);
        else
            Assert.Contains(mailed, mail);
    }

    [Fact]
    public void ServerErrorMailsTheAgentsUrl()
    {
        // The mail gives the agent's address built from server 4's HostName and PortNumber, under
        // the bmx scheme.
        var (output, _) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "ServerErrorNotifier", "Configuration": { "EmailAddresses": "ops@example.test" } } ]""",
            new[] { "ServerError", "Server_Id=4" }, s => s["Servers"] = JArray.Parse("""
                [ { "Server_Id": 4, "Server_Name": "web04",
                    "Agent_Configuration": "<Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent Assembly=\"BuildMasterExtensions\" HostName=\"web04.example.test\" PortNumber=\"46336\" />" } ]
                """));
        var mail = Assert.Single(Mails(output));
        Assert.Contains("Subject: Error with BuildMaster agent 4: web04", mail);
        Assert.Contains("<p>The BuildMaster service can not access the agent of server web04 (4) at bmx://web04.example.test:46336/.</p>", mail);
    }

    [Theory]
    [InlineData("BuildRejected", "BuildRejected", "2", true)]
    [InlineData("BuildRejected", "BuildPromotionCompleted", "3", false)]
    [InlineData("ReleaseDeployed", "BuildPromotionCompleted", "3", true)]
    [InlineData("ReleaseDeployed", "BuildRejected", "2", false)]
    public void PurgeArtifactsEmptiesTheRejectedBuildsFolders(string mode, string eventCode, string build, bool purged)
    {
        // Artifacts sit under the base path, then the application id, release number and build
        // number. Builds 2 and 3 each get one file.
        var folder = Path.Combine(Privobex.BuildMaster.CoreConfig.ArtifactsBasePath, "1", "1.0");
        Directory.CreateDirectory(Path.Combine(folder, "2"));
        Directory.CreateDirectory(Path.Combine(folder, "3"));
        File.WriteAllText(Path.Combine(folder, "2", "Site.zip"), "rejected");
        File.WriteAllText(Path.Combine(folder, "3", "Site.zip"), "deployed");
        // Mode BuildRejected purges on the rejection of build 2. Mode ReleaseDeployed purges the
        // rejected build's folder when build 3, now Deployed, completes a promotion. A mode paired
        // with the other event purges nothing. "Environment_Id" is added only for the promotion
        // event, because BuildRejected refuses details it does not have.
        Raise($$"""[ { "Notifier_Id": 1, "Notifier_Type": "PurgeArtifactsTrigger", "Configuration": { "PurgeArtifactTriggerType": "{{mode}}" } } ]""",
            new[] { eventCode, "Application_Id=1", "Release_Number=1.0", "Build_Number=" + build }.Concat(eventCode == "BuildRejected" ? new string[0] : new[] { "Environment_Id=1" }).ToArray(),
            s =>
            {
                s["Builds"][0]["BuildStatus_Name"] = "Deployed";
                ((JArray)s["Builds"]).Add(JObject.Parse("""{ "Build_Id": 2, "Release_Id": 1, "Build_Number": "2", "BuildStatus_Name": "Rejected" }"""));
            });
        Assert.Equal(!purged, File.Exists(Path.Combine(folder, "2", "Site.zip")));
        // The deployed build's file is kept in every case.
        Assert.True(File.Exists(Path.Combine(folder, "3", "Site.zip")));
    }

    [Theory]
    [InlineData("exit 3", "Positive", false, "done")]
    [InlineData("exit 3", "Zero", false, "error: The command-line trigger (/bin/sh) returned an error.")]
    [InlineData("exit 0", "Ignore", false, "done")]
    [InlineData("echo oops >&2; sleep 1", "Zero", true, "error: The command-line trigger (/bin/sh) returned an error.")]
    public void CommandLineRunsTheProgramAndJudgesItsExitCode(string script, string successExitCode, bool failOnStandardError, string result)
    {
        // The shell writes "ran" into this file before running the script, which proves the
        // program started. Cases: with Positive, exit 3 counts as success; with Zero it is an
        // error; with Ignore any code passes; with FailOnStandardError, output on standard error
        // fails even with exit 0.
        var marker = Path.GetTempFileName();
        var configuration = new JObject
        {
            ["EventCodes"] = new JArray("BuildRejected"), ["ExePath"] = "/bin/sh", ["Arguments"] = $"-c \"echo ran > {marker}; {script}\"",
            ["SuccessExitCode"] = successExitCode, ["FailOnStandardError"] = failOnStandardError, ["Timeout"] = 30,
        };
        var (output, _) = Raise($$"""[ { "Notifier_Id": 1, "Notifier_Type": "CommandLineTrigger", "Configuration": {{configuration}} } ]""",
            new[] { "BuildRejected", "Application_Id=1", "Release_Number=1.0", "Build_Number=3" });
        Assert.EndsWith("  " + result, output);
        Assert.Equal("ran", File.ReadAllText(marker).Trim());

        // An event it is not set for does not start it.
        (output, _) = Raise($$"""[ { "Notifier_Id": 1, "Notifier_Type": "CommandLineTrigger", "Configuration": {{configuration}} } ]""", Promoted);
        Assert.Equal("Nothing subscribes to BuildPromotionCompleted.", output);
    }

    /// <summary>Serves one request on 127.0.0.1 (port PRIVOBEX_TEST_HTTP_PORT, default 18622) while the event runs; gives the
    /// output, the method, content type and body received.</summary>
    internal static (string Output, string Method, string ContentType, string Body) Publish(Func<string, string> raise)
    {
        // `HttpListener` needs the trailing "/". The same URL is passed to `raise` so the trigger
        // configuration can point at it.
        var url = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("PRIVOBEX_TEST_HTTP_PORT") ?? "18622"}/events/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // Accepts exactly one request. The continuation reads its body, closes the response so the
        // sender can finish, and returns the details.
        var received = listener.GetContextAsync().ContinueWith(t =>
        {
            var request = t.Result.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            t.Result.Response.Close();
            return (request.HttpMethod, request.ContentType, body);
        });
        var output = raise(url);
        // Waits up to 10 seconds and shows the event output as the failure message if no request
        // came.
        Assert.True(received.Wait(10000), output);
        return (output, received.Result.HttpMethod, received.Result.ContentType, received.Result.body);
    }

    /// <summary>
    /// The JSON body is compared as exact text, spacing included. The form body encodes the space
    /// in the description as "+".
    /// </summary>
    [Theory]
    [InlineData("Json", """{ "Event_Code" : "BuildRejected", "Event_Description" : "Build rejected" , "Application_Id" : "1", "Release_Number" : "1.0", "Build_Number" : "3"}""")]
    [InlineData("FormUrlEncoded", "Event_Code=BuildRejected&Event_Description=Build+rejected&Application_Id=1&Release_Number=1.0&Build_Number=3")]
    public void PublishEventDetailsSendsTheDetailsToTheUrl(string contentType, string body)
    {
        var received = Publish(url => Raise($$"""
            [ { "Notifier_Id": 1, "Notifier_Type": "PublishEventDetailsTrigger",
                "Configuration": { "EventCodes": [ "BuildRejected" ], "Url": "{{url}}", "HttpMethod": "PUT", "BodyContentType": "{{contentType}}" } } ]
            """, new[] { "BuildRejected", "Application_Id=1", "Release_Number=1.0", "Build_Number=3" }).Output);
        Assert.EndsWith("  done", received.Output);
        Assert.Equal("PUT", received.Method);
        Assert.Equal(contentType == "Json" ? "application/json" : "application/x-www-form-urlencoded", received.ContentType);
        Assert.Equal(body, received.Body);
    }

    [Fact]
    public void CreateAndCloseReleaseNumberInTheIssueTracker()
    {
        // The StoreIssueTracker provider keeps its releases in the store's IssueTrackerReleases.
        // The new release takes its category ids from the application's list, 7.
        var (output, store) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "CreateReleaseNumberTrigger", "Configuration": { "ApplicationId": 1 } } ]""",
            new[] { "ReleaseCreated", "Application_Id=1", "Release_Number=1.0" });
        Assert.Equal("""[{"Release_Number":"1.0","Status":"Open","Category_Ids":"7"}]""", store["IssueTrackerReleases"].ToString(Newtonsoft.Json.Formatting.None));

        // Closed for the group's applications, once the release reaches the application's last stage.
        foreach (var (stage, status) in new[] { (1, "Open"), (2, "Closed") })
        {
            (output, store) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "CloseReleaseNumberTrigger", "Configuration": { "ApplicationGroupId": 1 } } ]""",
                new[] { "ReleaseDeployed", "Application_Id=1", "Release_Number=1.0", "Release_Revision=1", "Stage_Id=" + stage },
                s => s["IssueTrackerReleases"] = JArray.Parse("""[ { "Release_Number": "1.0", "Status": "Open" } ]"""));
            Assert.Equal(status, (string)store["IssueTrackerReleases"][0]["Status"]);
        }
    }

    [Fact]
    public void AnApplicationTriggerFailsWhenTheApplicationHasNoIssueTracker()
    {
        // Application 2 has no IssueTracking_Provider_Id, so the trigger fails and writes nothing.
        var (output, store) = Raise("""[ { "Notifier_Id": 1, "Notifier_Type": "CreateReleaseNumberTrigger", "Configuration": { "ApplicationId": 2 } } ]""",
            new[] { "ReleaseCreated", "Application_Id=2", "Release_Number=1.0" });
        Assert.EndsWith("  error: Application Billing does not have an issue tracker associated with it.", output);
        Assert.Null(store["IssueTrackerReleases"]);
    }

    [Theory]
    [InlineData("NoSuchEvent", "error: Unknown event code: NoSuchEvent")]
    [InlineData("BuildRejected Server_Id=1", "error: BuildRejected has no detail Server_Id.")]
    public void UnknownEventsAndDetailsAreRefused(string args, string expected)
    {
        // An empty notifier list still refuses an unknown code or a detail the event does not
        // have, each with a single error line.
        Assert.Equal(expected, Raise("[]", args.Split(' ')).Output);
    }

    /// <summary>
    /// The read-back lists every property sorted by name and separated by spaces. An unset number
    /// reads back as 0 and an unset text as empty, as in "EmailAddresses=" and "ToEnvironmentId=".
    /// </summary>
    [Theory]
    [InlineData("ApprovalReceivedNotifier EmailAddresses=a@example.test,b@example.test ApplicationId=1 EnvironmentId=2",
        "ApplicationId=1 EmailAddresses=a@example.test,b@example.test EnvironmentId=2")]
    [InlineData("ApprovalRequiredNotifier EmailAddresses=a@example.test ApplicationId=1", "ApplicationId=1 EmailAddresses=a@example.test EnvironmentId=0")]
    [InlineData("ReleaseDeployedNotifier EmailAddresses=a@example.test ApplicationId=1", "ApplicationId=1 EmailAddresses=a@example.test EnvironmentId=0")]
    [InlineData("ExecutionCompletedNotifier EmailAddresses=a@example.test AttachLog=OnlyOnFailure NotifyOnSuccess=True",
        "ApplicationId=0 AttachLog=OnlyOnFailure EmailAddresses=a@example.test EnvironmentId=0 NotifyOnSuccess=True")]
    [InlineData("ServerErrorNotifier EmailAddresses=a@example.test", "EmailAddresses=a@example.test")]
    [InlineData("PurgeArtifactsTrigger PurgeArtifactTriggerType=BuildRejected", "PurgeArtifactTriggerType=BuildRejected")]
    [InlineData("ApprovalRequiredTrigger EnvironmentId=3", "ApplicationId=0 EmailAddresses= EnvironmentId=3")]
    [InlineData("AutoPromoteBuildTrigger ApplicationId=1 FromEnvironmentId=1 RequiredVariables=A=1", "ApplicationId=1 FromEnvironmentId=1 RequiredVariables=A=1 ToEnvironmentId=")]
    [InlineData("CommandLineTrigger Arguments=-x EventCodes=BuildRejected,ReleaseCreated ExePath=/bin/true FailOnStandardError=True SuccessExitCode=NonZero Timeout=5",
        "Arguments=-x EventCodes=BuildRejected,ReleaseCreated ExePath=/bin/true FailOnStandardError=True SuccessExitCode=NonZero Timeout=5")]
    [InlineData("PublishEventDetailsTrigger BodyContentType=Xml EventCodes=ServerError HttpMethod=PUT Url=http://127.0.0.1/x",
        "BodyContentType=Xml EventCodes=ServerError HttpMethod=PUT Url=http://127.0.0.1/x")]
    [InlineData("CreateReleaseNumberTrigger ApplicationId=1", "ApplicationGroupId=0 ApplicationId=1")]
    [InlineData("CloseReleaseNumberTrigger ApplicationGroupId=1", "ApplicationGroupId=1 ApplicationId=0")]
    public void EditorsRenderAndReadBack(string component, string readBack)
    {
        var html = Path.GetTempFileName();
        var output = Run(new[] { "--data", Data(Json), "edit" }.Concat(component.Split(' ')).Concat(new[] { "--html", html }).ToArray());
        // Each property is printed on its own line, so replacing newlines with spaces gives the
        // one-line form.
        Assert.Equal(readBack, output.Replace(Environment.NewLine, " "));
        // The editor's HTML goes to the `--html` file, not to the output.
        Assert.StartsWith("<div>", File.ReadAllText(html));
    }
}
