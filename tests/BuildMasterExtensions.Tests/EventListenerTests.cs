/*
 * Tests each event listener by writing listener records into the notifier tests' store through
 * Listen, raising an event with Raise, and then checking the output, the mails taken from it, the
 * store afterwards, files on disk, or a request captured by Publish. Editor tests run the edit
 * verb with property values and simulated form posts. They then compare the read-back properties
 * and the field names in the rendered HTML. Data, Json, Raise, Mails, Publish and Promoted come
 * from NotifierTests through using static.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;
using static BuildMasterExtensions.Tests.NotifierTests;

namespace BuildMasterExtensions.Tests;

/// <summary>Event listeners, raised from bmhost's event verb on the notifier tests' data, and their editors.</summary>
public class EventListenerTests
{
    /// <summary>Raises the event with these event listeners (type, owner, configuration) in the store.</summary>
    private static (string Output, JObject Store) Listen(string listeners, string[] eventArgs, Action<JObject> edit = null) => Raise("[]", eventArgs, s =>
    {
        // Replaces whatever listeners the store holds, then runs the caller's edit afterwards so a
        // test can still change any part of the store.
        s["EventListeners"] = JArray.Parse(listeners);
        edit?.Invoke(s);
    });

    [Theory]
    [InlineData("BuildRejected", "BuildRejected", "2", true)]
    [InlineData("ReleaseDeployed", "BuildPromotionCompleted", "3", true)]
    [InlineData("ReleaseDeployed", "BuildRejected", "2", false)]
    public void PurgeArtifactsEmptiesTheRejectedBuildsFolders(string purgeEvent, string eventCode, string build, bool purged)
    {
        // The artifacts folder of build 2 under the application id and release number that the
        // event names.
        var folder = Path.Combine(Privobex.BuildMaster.CoreConfig.ArtifactsBasePath, "1", "1.0");
        Directory.CreateDirectory(Path.Combine(folder, "2"));
        File.WriteAllText(Path.Combine(folder, "2", "Site.zip"), "rejected");
        // BuildRejected is raised without an environment, while the other codes get
        // Environment_Id=1. In the second case, a listener set for ReleaseDeployed reacts to
        // BuildPromotionCompleted of build 3 and still purges rejected build 2. In the third case
        // it ignores BuildRejected.
        Listen($$"""[ { "EventListener_Id": 1, "EventListener_Type": "PurgeArtifactsEventListener", "Configuration": { "PurgeEvent": "{{purgeEvent}}" } } ]""",
            new[] { eventCode, "Application_Id=1", "Release_Number=1.0", "Build_Number=" + build }.Concat(eventCode == "BuildRejected" ? new string[0] : new[] { "Environment_Id=1" }).ToArray(),
            s =>
            {
                // Marks the first build Deployed and adds build 2 as Rejected, so only build 2's
                // folder is a candidate for purging.
                s["Builds"][0]["BuildStatus_Name"] = "Deployed";
                ((JArray)s["Builds"]).Add(JObject.Parse("""{ "Build_Id": 2, "Release_Id": 1, "Build_Number": "2", "BuildStatus_Name": "Rejected" }"""));
            });
        Assert.Equal(!purged, File.Exists(Path.Combine(folder, "2", "Site.zip")));
    }

    /// <summary>
    /// Execution 30 of build 1 to stage Test in environment 2 has scope Copy nested inside Deploy,
    /// with two log entries in Copy. One user holds the Execution_Debug privilege.
    /// </summary>
    private const string Deployment = """
    {
      "PipelineStageTargetExecutions": [ { "Execution_Id": 30, "Build_Id": 1, "PipelineStage_Name": "Test", "Environment_Id": 2, "ExecutionStatus_Code": "E" } ],
      "ExecutionLogScopes": [ { "Execution_Id": 30, "Scope_Sequence": 1, "Scope_Name": "Deploy" }, { "Execution_Id": 30, "Scope_Sequence": 2, "Parent_Scope_Sequence": 1, "Scope_Name": "Copy" } ],
      "ExecutionLogEntries": [ { "Execution_Id": 30, "Scope_Sequence": 2, "LogEntry_Sequence": 1, "LogEntry_Level": 0, "LogEntry_Text": "copying a.txt" },
                               { "Execution_Id": 30, "Scope_Sequence": 2, "LogEntry_Sequence": 2, "LogEntry_Level": 30, "LogEntry_Text": "Access denied" } ],
      "Privileges": [ { "User_Name": "cat", "Task_Name": "Execution_Debug" } ]
    }
    """;

    /// <summary>
    /// An owner without Execution_Debug sees only the "Access denied" entry, while the privileged
    /// owner also sees "copying a.txt". The body shows only the innermost scope, while the
    /// attachment indents the full scope tree.
    /// </summary>
    [Theory]
    [InlineData("E", "bob", """{ "AttachLog": "OnlyOnFailure" }""", "**Copy**\r\n\tAccess denied", "**Deploy**\r\n\t**Copy**\r\n\t\tAccess denied")]
    [InlineData("E", "cat", """{ "AttachLog": "Always" }""", "**Copy**\r\n\tcopying a.txt\r\n\tAccess denied", "\t\tcopying a.txt")]
    [InlineData("E", "bob", """{ "IncludeActionLogInEmailBody": false, "AttachLog": "Never" }""", null, null)]
    [InlineData("N", "bob", """{ "NotifyOnSuccess": true, "AttachLog": "OnlyOnFailure" }""", "**Copy**\r\n\tAccess denied", null)]
    [InlineData("N", "bob", "{}", "no mail", null)]
    [InlineData("E", "nobody", "{}", "no mail", null)]
    public void ExecutionCompletedMailsTheOutcomeWithTheLogAsAsked(string status, string owner, string configuration, string bodyLog, string attachedLog)
    {
        var (output, _) = Listen($$"""[ { "EventListener_Id": 1, "EventListener_Type": "ExecutionCompletedEventListener", "Owner_User_Name": "{{owner}}", "Configuration": {{configuration}} } ]""",
            new[] { "ExecutionComplete", "Execution_Id=30" }, s =>
            {
                s.Merge(JObject.Parse(Deployment));
                s["PipelineStageTargetExecutions"][0]["ExecutionStatus_Code"] = status;
            });
        // "no mail" is a sentinel: a normal outcome with no NotifyOnSuccess, or an owner who gets
        // no mail, must produce no mail at all.
        if (bodyLog == "no mail")
        {
            Assert.Empty(Mails(output));
            return;
        }
        var mail = Assert.Single(Mails(output));
        Assert.Contains($"To: {owner}@example.test", mail);
        Assert.Contains($"Subject: Accounts 1.0 Build 3 to Test (Testing) {(status == "E" ? "Error" : "Normal")}", mail);
        // Everything before "text/html" is the plain-text part, so the body checks ignore the HTML
        // part and the attachment.
        var text = mail.Substring(0, mail.IndexOf("text/html"));
        // When bodyLog is null, the check requires the plain-text part to contain no "**" scope
        // marker at all.
        Assert.Equal(bodyLog != null, text.Contains(bodyLog ?? "**"));
        Assert.Equal(attachedLog != null, mail.Contains("filename=executionlog.txt"));
        if (attachedLog != null)
            Assert.Contains(attachedLog, mail.Substring(mail.IndexOf("filename=executionlog.txt")));
    }

    [Fact]
    public void PlanModifiedOnlyLogsThatItIsNoLongerSupported()
    {
        var (output, _) = Listen("""[ { "EventListener_Id": 1, "EventListener_Type": "PlanModifiedEventListener" } ]""", new[] { "DeploymentPlanModified", "Plan_Id=1" });
        // The expected text uses "\n", which is converted to the platform's line ending before the
        // exact comparison.
        Assert.Equal("Event listener #1 PlanModifiedEventListener: Email Notification: Plan Modified\n  Error: Email Notification: Plan Modified is no longer supported\n  done".Replace("\n", Environment.NewLine), output);
    }

    [Fact]
    public void CreateAndCloseTheIssueTrackerRelease()
    {
        // Both listeners are registered for every raise, and each reacts only to its own event.
        var listeners = """
            [ { "EventListener_Id": 1, "EventListener_Type": "CreateReleaseEventListener" }, { "EventListener_Id": 2, "EventListener_Type": "CloseReleaseEventListener" } ]
            """;
        var (_, store) = Listen(listeners, new[] { "ReleaseCreated", "Application_Id=1", "Release_Number=1.0" });
        // ReleaseCreated adds an open release to the issue tracker, with category ids taken from
        // the store.
        Assert.Equal("""[{"Release_Number":"1.0","Status":"Open","Category_Ids":"7"}]""", store["IssueTrackerReleases"].ToString(Newtonsoft.Json.Formatting.None));

        (_, store) = Listen(listeners, new[] { "ReleaseDeployed", "Application_Id=1", "Release_Number=1.0" }, s => s["IssueTrackerReleases"] = JArray.Parse("""[ { "Release_Number": "1.0", "Status": "Open" } ]"""));
        Assert.Equal("Closed", (string)store["IssueTrackerReleases"][0]["Status"]);

        // An application without an issue tracker is left alone.
        (var output, store) = Listen(listeners, new[] { "ReleaseCreated", "Application_Id=2", "Release_Number=1.0" });
        // For application 2, no IssueTrackerReleases array is created at all.
        Assert.Null(store["IssueTrackerReleases"]);
        Assert.DoesNotContain("error", output);
    }

    /// <summary>
    /// AllUsers adds another user's address to the configured one. FilteredUsers keeps only the
    /// configured addresses that pass its filter, so "lead,cat" yields cat, and "lead" alone yields
    /// nothing and sends no mail. SpecifiedUsers mails exactly the configured list.
    /// </summary>
    [Theory]
    [InlineData("AllUsers", "lead@example.test", "lead@example.test, cat@example.test")]
    [InlineData("FilteredUsers", "lead@example.test,cat@example.test", "cat@example.test")]
    [InlineData("FilteredUsers", "lead@example.test", null)]
    [InlineData("SpecifiedUsers", "lead@example.test", "lead@example.test")]
    public void ApprovalRequiredMailsAsItsBehaviorSays(string behavior, string addresses, string to)
    {
        var (output, _) = Listen($$"""
            [ { "EventListener_Id": 1, "EventListener_Type": "ApprovalRequiredEventListener",
                "Configuration": { "Behavior": "{{behavior}}", "EmailAddresses": [ "{{addresses.Replace(",", "\", \"")}}" ] } } ]
            """, Promoted);
        Assert.Equal(to == null ? 0 : 1, Mails(output).Count);
        if (to != null)
        {
            Assert.Contains("To: " + to + "\r\n", Mails(output)[0]);
            Assert.Contains("Subject: Approval Required for Testing - Accounts Release 1.0, Build 3", Mails(output)[0]);
        }
    }

    [Fact]
    public void OtterScriptRunsThePlanOnTheListedEventsOnly()
    {
        var listener = """[ { "EventListener_Id": 1, "EventListener_Type": "OtterScriptEventListener", "Configuration": { "PlanName": "Notify", "EventCodes": [ "ReleaseCreated" ] } } ]""";
        // The plan sets release variable NotifiedBy from $ApplicationName and $ReleaseNumber,
        // which the store resolves to "Accounts 1.0".
        void plan(JObject s) => s["Plans"] = JArray.Parse("""[ { "Plan_Name": "Notify", "PlanType_Code": "Deployment", "Plan_Text": "Set-ReleaseVariable(Variable: NotifiedBy, Value: \"$ApplicationName $ReleaseNumber\");" } ]""");
        var (output, store) = Listen(listener, new[] { "ReleaseCreated", "Application_Id=1", "Release_Number=1.0" }, plan);
        Assert.EndsWith("  Information: Plan Notify ended: Normal." + Environment.NewLine + "  done", output);
        Assert.Contains(store["Variables"], v => (string)v["Variable_Name"] == "NotifiedBy" && (string)v["Variable_Value"] == "Accounts 1.0" && (int)v["Release_Id"] == 1);

        (output, _) = Listen(listener, new[] { "ReleaseDeployed", "Application_Id=1", "Release_Number=1.0" }, plan);
        // ReleaseDeployed isn't among EventCodes, so the listener is never invoked and the plan
        // doesn't run.
        Assert.Equal("Nothing subscribes to ReleaseDeployed.", output);
    }

    [Fact]
    public void PublishDetailsPostsTheEventsDetails()
    {
        // Publish hands the callback a URL to post to and returns the request it received there.
        var received = Publish(url => Listen($$"""
            [ { "EventListener_Id": 1, "EventListener_Type": "PublishDetailsEventListener",
                "Configuration": { "EventCodes": [ "ServerError" ], "Url": "{{url}}", "HttpMethod": "POST", "BodyContentType": "Xml" } } ]
            """, new[] { "ServerError", "Server_Id=4" }).Output);
        Assert.Equal("POST", received.Method);
        Assert.Equal("text/xml", received.ContentType);
        // The expected XML carries the event code, its description and each event argument as
        // attributes, with the line ending adjusted for the platform.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Event Event_Code=\"ServerError\" Event_Description=\"Server error\"  Server_Id=\"4\" />".Replace("\r\n", Environment.NewLine), received.Body);
    }

    /// <summary>
    /// An empty list and a list holding only "" both mail. Server 4 sits in environment 2, which
    /// the "Testing" case matches and "Production" does not.
    /// </summary>
    [Theory]
    [InlineData("[]", true)]
    [InlineData("""[ "Testing" ]""", true)]
    [InlineData("""[ "Production" ]""", false)]
    [InlineData("""[ "" ]""", true)]
    public void ServerErrorMailsForServersInTheChosenEnvironments(string environments, bool mailed)
    {
        var (output, _) = Listen($$"""
            [ { "EventListener_Id": 1, "EventListener_Type": "ServerErrorEventListener", "Owner_User_Name": "bob", "Configuration": { "Environments": {{environments}} } } ]
            """, new[] { "ServerError", "Server_Id=4" }, s =>
            {
                // Server 4 is linked to environment 2 through EnvironmentServers, which is what
                // the environment filter tests against.
                s["Servers"] = JArray.Parse("""
                    [ { "Server_Id": 4, "Server_Name": "web04",
                        "Agent_Configuration": "<Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent Assembly=\"BuildMasterExtensions\" HostName=\"web04.example.test\" PortNumber=\"46336\" />" } ]
                    """);
                s["EnvironmentServers"] = JArray.Parse("""[ { "Environment_Id": 2, "Server_Id": 4 } ]""");
            });
        Assert.Equal(mailed ? 1 : 0, Mails(output).Count);
        if (mailed)
            Assert.Contains("To: bob@example.test", Mails(output)[0]);
    }

    /// <summary>
    /// Text after " --post " is a simulated form post. lstEvents posts event descriptions that read
    /// back as codes. --property renders one property's editor, whose field is posted as ctl00.
    /// Read-back lists the properties by name, and unset lists appear empty, as in
    /// "EmailAddresses=".
    /// </summary>
    [Theory]
    [InlineData("PurgeArtifactsEventListener PurgeEvent=BuildRejected", "PurgeEvent=BuildRejected")]
    [InlineData("ApprovalRequiredEventListener Behavior=FilteredUsers", "Behavior=FilteredUsers EmailAddresses=")]
    [InlineData("ExecutionCompletedEventListener NotifyOnSuccess=True AttachLog=Never IncludeActionLogInEmailBody=False",
        "AttachLog=Never EmailAddresses= IncludeActionLogInEmailBody=False NotifyOnSuccess=True")]
    [InlineData("OtterScriptEventListener PlanName=Notify EventCodes=ReleaseCreated --post lstEvents=Release created,Build rejected", "EventCodes=ReleaseCreated,BuildRejected PlanName=Notify")]
    [InlineData("PublishDetailsEventListener Url=http://127.0.0.1/x HttpMethod=PUT BodyContentType=Xml EventCodes=ServerError --post lstEvents=Server error",
        "BodyContentType=Xml EventCodes=ServerError HttpMethod=PUT Url=http://127.0.0.1/x")]
    [InlineData("ServerErrorEventListener Environments=Testing --post txtEnvironments=Testing,Production", "EmailAddresses= Environments=Testing,Production")]
    [InlineData("ServerErrorEventListener Environments=Testing --property Environments --post ctl00=Production", "Environments=Production")]
    [InlineData("OtterScriptEventListener EventCodes=ReleaseCreated --property EventCodes --post ctl00=BuildRejected,ServerError", "EventCodes=BuildRejected,ServerError")]
    public void EditorsRenderAndReadBack(string component, string readBack)
    {
        // The rendered editor HTML goes to this temporary file so the field names can be checked
        // after the run.
        var html = Path.GetTempFileName();
        // Only the part before the first " --post " is split on spaces, so posted values such as
        // "Release created,Build rejected" keep their spaces.
        var args = component.Split(new[] { " --post " }, StringSplitOptions.None);
        var output = Run(new[] { "--data", Data(Json), "edit" }.Concat(args[0].Split(' ')).Concat(args.Skip(1).SelectMany(p => new[] { "--post", p }))
            .Concat(new[] { "--html", html }).ToArray());
        // Joining the output lines with spaces lets one expected string cover every property that
        // was read back.
        Assert.Equal(readBack, output.Replace(Environment.NewLine, " "));

        // The browser posts the fields under the names the form reads them by.
        foreach (var posted in args.Skip(1))
            Assert.Contains($"name=\"{posted.Substring(0, posted.IndexOf('='))}\"", File.ReadAllText(html));
    }
}
