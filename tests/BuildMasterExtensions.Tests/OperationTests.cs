/*
 * Runs single operations through bmhost's operation verb against a JSON store, then checks what
 * they print and what they save. Data turns the Json seed into a store file. Operation assembles
 * the command line from that file, the context flags and the operation with its Name=Value
 * arguments, and Run returns the host's output, which ends with the run status. Store reads the
 * file back and selects values by JSONPath. Tests that call several operations on one store depend
 * on call order, because each run's writes feed the next.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

public class OperationTests
{
    /// <summary>
    /// Seed store used by every test here. Accounts has releases 1.0.0 (Deployed), 1.1.0 and 1.2.0
    /// (Active) on Standard. Standard's three stages target Integration, Testing and Production,
    /// but only Integration and Production exist as environments, so a promotion to Testing fails.
    /// Release 1.1.0 holds builds 1 and 2 (Active, with build 2 already at Integration) and build 3
    /// (Rejected). Execution 10 has no priority and execution 11 has 5. The script greet declares a
    /// required, a defaulted and an output parameter, and template broken holds unparsable JSON.
    /// </summary>
    private const string Json = """
    {
      "Applications": [
        { "Application_Id": 1, "Application_Name": "Accounts", "Active_Indicator": true, "ReleaseNumber_Scheme_Name": "MajorMinorRevision" },
        { "Application_Id": 2, "Application_Name": "Tools", "Active_Indicator": true, "ReleaseUsage_Name": "Optional" }
      ],
      "Pipelines": [
        { "Pipeline_Id": 1, "Pipeline_Name": "Standard", "Stages": [
          { "Name": "Integration", "Targets": [ { "EnvironmentName": "Integration" } ] },
          { "Name": "Testing", "Targets": [ { "EnvironmentName": "Testing" } ] },
          { "Name": "Production", "Targets": [ { "EnvironmentName": "Production" } ] } ] }
      ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Integration" }, { "Environment_Id": 2, "Environment_Name": "Production" } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Web" } ],
      "Releases": [
        { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.0.0", "Release_Sequence": 1, "ReleaseStatus_Name": "Deployed", "Pipeline_Name": "Standard" },
        { "Release_Id": 2, "Application_Id": 1, "Release_Number": "1.1.0", "Release_Name": "Spring", "Release_Sequence": 2, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" },
        { "Release_Id": 3, "Application_Id": 1, "Release_Number": "1.2.0", "Release_Sequence": 3, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" }
      ],
      "Builds": [
        { "Build_Id": 1, "Application_Id": 1, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
        { "Build_Id": 2, "Application_Id": 1, "Release_Id": 2, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" },
        { "Build_Id": 3, "Application_Id": 1, "Release_Id": 2, "Build_Number": "3", "Build_Sequence": 3, "BuildStatus_Name": "Rejected" }
      ],
      "BuildPromotions": [ { "BuildPromotion_Id": 1, "Build_Id": 2, "PipelineStage_Name": "Integration", "PromotionStatus_Name": "Completed" } ],
      "Executions": [
        { "Execution_Id": 10, "Build_Id": 2, "ExecutionStatus_Name": "Executing" },
        { "Execution_Id": 11, "Build_Id": 1, "ExecutionStatus_Name": "Executing", "Priority": 5 }
      ],
      "PackageSources": [
        { "PackageSource_Name": "internal", "Format_Name": "BuildMaster" },
        { "PackageSource_Name": "feed", "Format_Name": "UPack" },
        { "PackageSource_Name": "nuget", "Format_Name": "NuGet" }
      ],
      "PackageVersions": [
        { "PackageSource_Name": "internal", "Package_Name": "site", "Version_Text": "1.2.0" },
        { "PackageSource_Name": "internal", "Package_Name": "site", "Version_Text": "1.10.0" }
      ],
      "RaftItems": [
        { "Application_Id": 1, "RaftItemType_Name": "Script", "RaftItem_Name": "greet", "Content_Text": "##AH:Parameter $Who\n##AH:Parameter $Mark = !\n##AH:Parameter out $Greeting\nset $Greeting = Hello $Who$Mark;" },
        { "RaftItemType_Name": "ReleaseTemplate", "RaftItem_Name": "std", "Content_Text": "{\"Variables\": {\"Tier\": \"gold\"}}" },
        { "RaftItemType_Name": "ReleaseTemplate", "RaftItem_Name": "broken", "Content_Text": "{" }
      ]
    }
    """;

    /// <summary>
    /// Context that puts Accounts release 1.1.0 in scope; cases append --build or --execution after
    /// a space, and the split in Operation absorbs that space.
    /// </summary>
    private const string Release = "--app Accounts --release 1.1.0";

    /// <summary>
    /// The command line is --data, then the context split on spaces with empty pieces dropped, then
    /// the operation verb and the operation with its arguments. An empty context therefore adds
    /// nothing, and no flag value may contain a space. For example, context "--execution 10" with
    /// Set-Execution-Priority Priority=3 gives --data path --execution 10 operation
    /// Set-Execution-Priority Priority=3.
    /// </summary>
    private static string Operation(string data, string context, params string[] operation) =>
        Run(new[] { "--data", data }.Concat(context.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { "operation" }).Concat(operation).ToArray());

    /// <summary>
    /// Reads the store file as saved after the run, selects every token the JSONPath matches and
    /// joins them with ", ". No match gives an empty string, and two Configuration rows holding
    /// True give "True, True".
    /// </summary>
    private static string Store(string data, string path) => string.Join(", ", JObject.Parse(File.ReadAllText(data)).SelectTokens(path).Select(t => t.ToString()));

    /// <summary>Each job from bmhost: its status is Normal and its effect is in the saved store (or, for the service mocks, in the log).</summary>
    [Theory]
    [InlineData("", "$.Releases[?(@.Release_Number=='1.2.1')].Pipeline_Name", "Standard", "Create-Release", "Application=Accounts", "Pipeline=Standard", "Variables=%(Color: blue)")]
    [InlineData("", "$.Builds[?(@.Release_Id==3)].Build_Number", "1", "Create-Build", "Application=Accounts", "Variables=%(RC: @(a, b))")]
    [InlineData("", "$.BuildPromotions[?(@.Build_Id==1)].PipelineStage_Name", "Integration", "Deploy-Build", "Application=Accounts", "ReleaseNumber=1.1.0", "BuildNumber=1")]
    [InlineData("", "$.Variables[?(@.Environment_Id==2)].Variable_Value", "eu", "Set-ConfigurationVariable", "Variable=Region", "Value=eu", "Environment=Production", "Application=Accounts")]
    [InlineData(Release, "$.Variables[?(@.Release_Id==2)].Variable_Value", "Accounts", "Set-ReleaseVariable", "Variable=Owner", "Value=$ExpandVariables($ApplicationName)")]
    [InlineData("--execution 10", "$.Executions[?(@.Execution_Id==10)].Priority", "3", "Set-Execution-Priority", "Priority=3")]
    [InlineData("--execution 11", "$.Executions[?(@.Execution_Id==11)].Priority", "5", "Wait-For-Higher-Priority-Executions")]
    [InlineData("", "$.Configuration[*].Value_Text", "True, True", "Trigger-BuildMaster-Restart")]
    [InlineData(Release + " --build 2", "$.Packages[*].Version_Text", "1.10.0", "Attach-Package", "Name=site", "Source=internal")]
    [InlineData("", null, "Information: web service started.", "Mocks::Start-Service", "Name=web")]
    [InlineData("", null, "Information: web service stopped.", "Mocks::Stop-Service", "Name=web")]
    [InlineData(Release + " --build 2 --execution 10", "$.UnitTests[*].TestStatus_Name", "Passed, Passed, Passed", "Mocks::Execute-UnitTests")]
    [InlineData(Release, null, "$Greeting = Hello team!", "OSCall", "Name=greet", "Parameters=%(Who: team)", "OutputVariables=@(Greeting)")]
    [InlineData(Release, "$.Variables[?(@.Release_Id==2)].Variable_Value", "web", "OSExec", "ScriptText='set $v = web; Set-ReleaseVariable(Variable: Server, Value: $v);'")]
    public void RunsFromTheHost(string context, string path, string expected, params string[] operation)
    {
        // Each case calls Data anew, so cases never see each other's writes. The expected values
        // trace from Json: Create-Release with no number after 1.2.0 gives 1.2.1, and Create-Build
        // with no release picks 1.2.0 (Release_Id 3, no builds yet), giving build 1.
        // Attach-Package picks 1.10.0 over 1.2.0, so versions compare as numbers, not as text.
        var data = Data(Json);
        var output = Operation(data, context, operation);
        // Every case, mocks included, must end with a Normal status, so a run that ends in Warning
        // or Error fails the case.
        Assert.EndsWith("Status: Normal", output);
        // A null path marks effects that show only in the log, such as the service mocks and
        // OSCall's output variable, and these are searched for anywhere in the output.
        if (path == null)
            Assert.Contains(expected, output);
        else
            Assert.Equal(expected, Store(data, path));
    }

    /// <summary>The errors the operations and the engine check end the run as they say.</summary>
    [Theory]
    [InlineData("", "Error: Missing required argument Variable.", "Set-ReleaseVariable", "Value=1")]
    [InlineData("", "Error: Unknown argument Nope.", "Set-ReleaseVariable", "Variable=X", "Value=1", "Nope=1")]
    [InlineData("", "Error: Invalid value of Value: Variable or function not found: $Nope", "Set-ReleaseVariable", "Variable=X", "Value=$Nope")]
    [InlineData("", "Error: Release number cannot be specified if there is no application in context.", "Set-ReleaseVariable", "Variable=X", "Value=1", "Release=1.1.0")]
    [InlineData("--app Accounts", "Error: Release 9.9 not found.", "Set-ReleaseVariable", "Variable=X", "Value=1", "Release=9.9")]
    [InlineData("--app Accounts", "Error: There is no release in context and ReleaseNumber was not specified.", "Set-ReleaseVariable", "Variable=X", "Value=1")]
    [InlineData(Release, "Error: Build 3 of release Spring not Active or not found.", "Set-ReleaseVariable", "Variable=X", "Value=1", "Build=3")]
    [InlineData("", "Error: Application \"Nope\" was not found; cannot create release.", "Create-Release", "Application=Nope", "Pipeline=Standard")]
    [InlineData("", "Error: Pipeline \"Nope\" not found in application Accounts or as a global pipeline.", "Create-Release", "Application=Accounts", "Pipeline=Nope")]
    [InlineData("", "Error: Release template \"broken\" is invalid:", "Create-Release", "Application=Accounts", "Pipeline=Standard", "ReleaseTemplate=broken")]
    [InlineData("", "Error: Could not find application named \"Nope\".", "Create-Build", "Application=Nope")]
    [InlineData("", "Warning: Application \"Accounts\" does not have an active \"1.0.0\" release.", "Create-Build", "Application=Accounts", "ReleaseNumber=1.0.0")]
    [InlineData("", "Error: Application \"Accounts\" does not have an active \"1.0.0\" release.", "Create-Build", "Application=Accounts", "ReleaseNumber=1.0.0", "FailIfCannotCreate=true")]
    [InlineData("", "Warning: Application \"Accounts\" does not allow builds without an associated release.", "Create-Build", "Application=Accounts", "ReleaseNumber=")]
    [InlineData("", "Error: Unknown environment: Nope", "Set-ConfigurationVariable", "Variable=X", "Value=1", "Environment=Nope")]
    [InlineData("", "Error: Unknown deployable: Web", "Set-ConfigurationVariable", "Variable=X", "Value=1", "Deployable=Web")]
    [InlineData("", "Error: Package source \"nope\" was not found.", "Attach-Package", "Name=site", "Source=nope")]
    [InlineData("", "Error: Package source \"nuget\" has an invalid format: NuGet.", "Attach-Package", "Name=site", "Source=nuget")]
    [InlineData("", "Error: This operation requires build in the current context.", "Attach-Package", "Name=site", "Source=internal")]
    [InlineData(Release, "Error: Missing required parameter Who.", "OSCall", "Name=greet")]
    [InlineData(Release, "Error: Could not find script nope.", "OSCall", "Name=nope")]
    [InlineData(Release, "Warning: Script is empty; nothing to do.", "OSExec", "ScriptText=' '")]
    [InlineData(Release, "Error: Invalid variable name \"a b\" specified in AdditionalVariables argument:", "OSExec", "ScriptText='set $x = 1;'", "Variables=%(a b: 1)")]
    [InlineData(Release, "Error: Release 9.9 not found.\nError: Nested execution returned with a error status.", "OSExec", "ScriptText='Set-ReleaseVariable(Variable: X, Value: 1, Release: 9.9);'")]
    [InlineData(Release, "Error: Unknown operation: Nope-Op", "OSExec", "ScriptText='Nope-Op(A: 1);'")]
    public void FollowsItsChecks(string context, string expected, params string[] operation)
    {
        // The context column supplies what each check needs. With no context, a Release argument
        // fails because there is no application. With --app Accounts alone there is no release, so
        // omitting Release fails. Build=3 names the Rejected build, which the message reports
        // under the release's name Spring rather than its number.
        var output = Operation(Data(Json), context, operation);
        // Multi-line expectations, such as a nested OSExec failure followed by the outer error,
        // are written with \n, which is turned into the platform newline to match the host's
        // output.
        Assert.Contains(expected.Replace("\n", Environment.NewLine), output);
        // The expected status comes from the message's first word: Warning cases must end in
        // Warning and all others in Error. For example, Create-Build on the Deployed 1.0.0 release
        // only warns, but FailIfCannotCreate=true makes it an error.
        Assert.EndsWith(expected.StartsWith("Warning") ? "Status: Warning" : "Status: Error", output);
    }

    /// <summary>Deploy-Build promotes each active build to its next stage (or the To stage), skips what cannot go, and
    /// passes the stage gate only when forced.</summary>
    [Theory]
    [InlineData("Promoting Accounts 1.1.0 build 1 to Integration...|Promoting Accounts 1.1.0 build 2 to Testing...", "ReleaseNumber=1.1.0")]
    [InlineData("Promoting Accounts 1.1.0 build 2 to Testing...|!build 1 to", "ReleaseNumber=1.1.0", "From=Integration")]
    [InlineData("Cannot promote Accounts 1.1.0 build 1 to Production: The build has not been deployed to Testing.|Warning: No executions were created.", "ReleaseNumber=1.1.0", "BuildNumber=1", "To=Production")]
    [InlineData("Promoting Accounts 1.1.0 build 1 to Production...|Status: Normal", "ReleaseNumber=1.1.0", "BuildNumber=1", "To=Production", "Force=true")]
    [InlineData("has already been promoted to \"Integration\" stage|Error: No executions were created.", "ReleaseNumber=1.1.0", "BuildNumber=2", "To=Integration", "FailIfCannotDeploy=true")]
    [InlineData("Warning: Accounts 1.1.0 has no active build 3", "ReleaseNumber=1.1.0", "BuildNumber=3")]
    [InlineData("Warning: No executions were created.", "ReleaseNumber=latest")]
    [InlineData("Information: Cannot promote Accounts 1.1.0 build 2 because the environment \"Testing\" targeted does not exist.|Warning: No executions were created.", "ReleaseNumber=all", "BuildNumber=2")]
    public void DeploysToTheNextStage(string expected, params string[] arguments)
    {
        // Always runs Accounts with no context flags, so the arguments alone choose releases and
        // builds. With ReleaseNumber=1.1.0 only, build 1 (no promotion yet) goes to the first
        // stage, Integration, build 2 (completed at Integration) goes on to Testing, and the
        // Rejected build 3 is left out. ReleaseNumber=latest picks 1.2.0, which has no builds, so
        // nothing is created.
        var output = Operation(Data(Json), "", new[] { "Deploy-Build", "Application=Accounts" }.Concat(arguments).ToArray());
        // The fragments between '|' are each searched for anywhere in the output, so their order
        // is not checked.
        foreach (var part in expected.Split('|'))
        {
            // A leading '!' marks text that must be absent: From=Integration limits the run to
            // builds now at Integration, so build 1 must not be promoted.
            if (part.StartsWith("!"))
                Assert.DoesNotContain(part.Substring(1), output);
            else
                Assert.Contains(part, output);
        }
    }

    /// <summary>Create-Build picks the latest active release by default, or each of them, or none (then the pipeline given),
    /// and Create-Release numbers a new release after the last one and keeps an existing one.</summary>
    [Fact]
    public void CreatesInTheRightReleases()
    {
        // One store serves every step, so numbers carry over between calls. Json ends at execution
        // 11, so the first new execution is #12, and each later call counts on the rows the
        // earlier ones added.
        var data = Data(Json);
        // ReleaseNumber=all makes a build in each active release. Release 1.1.0 already has builds
        // 1 to 3, the Rejected one included, so its next is 4; release 1.2.0 has none, so its
        // first is 1.
        var all = Operation(data, "", "Create-Build", "Application=Accounts", "ReleaseNumber=all");
        Assert.Contains("Created Accounts 1.1.0 build 4 (execution: #12).", all);
        Assert.Contains("Created Accounts 1.2.0 build 1 (execution: #13).", all);
        // Tools allows builds without a release, so an empty ReleaseNumber creates a build with no
        // release number, and the Pipeline argument supplies the pipeline a release would
        // otherwise give.
        Assert.Contains("Created Tools build 1 (execution: #14).", Operation(data, "", "Create-Build", "Application=Tools", "ReleaseNumber=", "Pipeline=Standard"));
        // With no ReleaseNumber, the latest active release 1.2.0 is chosen; it now holds build 1,
        // so this one is 2.
        Assert.Contains("Created Accounts 1.2.0 build 2 (execution: #15).", Operation(data, "", "Create-Build", "Application=Accounts"));
        // Naming an existing release only reports it and creates nothing.
        Assert.Contains("Information: Release 1.1.0 already exists in application Accounts.", Operation(data, "", "Create-Release", "Application=Accounts", "ReleaseNumber=1.1.0", "Pipeline=Standard"));
        // Without a number, the new release follows the last one, 1.2.0, as 1.2.1, and it becomes
        // Release_Id 4 after the three seeded releases.
        Assert.Contains("Information: Release 1.2.1 created in application Accounts.", Operation(data, "", "Create-Release", "Application=Accounts", "Pipeline=Standard", "ReleaseTemplate=std"));
        // The template std's variable Tier is copied onto the new release.
        Assert.Equal("gold", Store(data, "$.Variables[?(@.Release_Id==4)].Variable_Value"));
    }

    /// <summary>An execution waits while a running one has a higher priority; an unset priority becomes 0.</summary>
    [Fact]
    public void WaitsForHigherPriorities()
    {
        var data = Data(Json);
        // Execution 10 has no priority while execution 11 (priority 5) is still executing, so 10
        // must wait. --timeout 1.5 cuts the wait short with a cancel, and Verbose=true lets the
        // Debug line through.
        var output = Operation(data, "--execution 10 --timeout 1.5", "Wait-For-Higher-Priority-Executions", "Verbose=true");
        Assert.Contains("Debug: Waiting for 1 higher priority execution(s)...", output);
        Assert.Contains("Error: The execution was canceled.", output);
        Assert.Contains("Progress: waiting for 1 execution", output);
        // The wait saved execution 10's missing priority as 0.
        Assert.Equal("0", Store(data, "$.Executions[?(@.Execution_Id==10)].Priority"));
        // Raising execution 10 to 7 puts it above 11's 5, so the next wait has nothing to wait for
        // and ends Normal.
        Operation(data, "--execution 10", "Set-Execution-Priority", "Priority=7");
        Assert.EndsWith("Status: Normal", Operation(data, "--execution 10", "Wait-For-Higher-Priority-Executions"));
    }

    /// <summary>The caller's variables override the called script's parameters.</summary>
    [Fact]
    public void PassesScriptVariables()
    {
        var data = Data(Json);
        // Parameters sets Who to team, but Variables sets Who to all and Mark to ?. This overrides
        // both that argument and Mark's default of !, so the greeting reads Hello all?.
        Assert.Contains("$Greeting = Hello all?", Operation(data, Release, "OSCall", "Name=greet", "Parameters=%(Who: team)", "Variables=%(Who: all, Mark: ?)", "OutputVariables=@(Greeting)"));
    }
}
