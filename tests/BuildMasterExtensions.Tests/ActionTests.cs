/*
 * Drives legacy actions and their editors end to end by running bmhost over a JSON data file. Each
 * test passes action or edit arguments through Bm, which fixes the context to Core release 1.0,
 * build 1, execution 7 and a per-instance working directory. The test then checks the printed log
 * and the final status line, and reads stored rows back from the data file with Column. The seeded
 * Json sets up the applications, groups, pipelines, builds, change controls, users and variables
 * the actions look up, so the expected ids and values follow from it. Tables absent from the seed,
 * such as ReleaseNotes, ExecutionVariables or ManualActions, appear only when bmhost writes them.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy actions (builds, releases, notes, variables, manual tasks, scripts, marker files) and their editors,
/// through bmhost's action and edit verbs.</summary>
public class ActionTests
{
    /// <summary>
    /// Seed data whose ids the assertions depend on: applications 1 Core (no group), 2 Site (group
    /// 2, a child of group 1) and 3 Api (group 1), with releases 1 to 3, one per application.
    /// Builds 1 and 2 are seeded, so a newly created build gets id 3 and a new release id 4. Build
    /// 2 already has a Completed Integration promotion. Of Core 1.0's change controls in
    /// environment 1, only Backup has been performed.
    /// </summary>
    private const string Json = """
    {
      "ApplicationGroups": [ { "ApplicationGroup_Id": 1, "ApplicationGroup_Name": "Web" }, { "ApplicationGroup_Id": 2, "ApplicationGroup_Name": "Frontends", "Parent_ApplicationGroup_Id": 1 } ],
      "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true },
                        { "Application_Id": 2, "Application_Name": "Site", "ApplicationGroup_Id": 2, "Active_Indicator": true },
                        { "Application_Id": 3, "Application_Name": "Api", "ApplicationGroup_Id": 1, "Active_Indicator": true } ],
      "Pipelines": [ { "Pipeline_Id": 1, "Pipeline_Name": "Standard", "Stages": [ { "Name": "Integration" }, { "Name": "Production" } ] } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Integration" }, { "Environment_Id": 2, "Environment_Name": "Production" } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.0", "Release_Name": "One", "Release_Sequence": 1, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" },
                    { "Release_Id": 2, "Application_Id": 2, "Release_Number": "2.0", "Release_Name": "Two", "Release_Sequence": 1, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" },
                    { "Release_Id": 3, "Application_Id": 3, "Release_Number": "3.0", "Release_Name": "Three", "Release_Sequence": 1, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Lib" }, { "Deployable_Id": 2, "Application_Id": 2, "Deployable_Name": "Web" } ],
      "ReleaseDeployables": [ { "Release_Id": 2, "Deployable_Id": 1, "InclusionType_Code": "R", "Referenced_Application_Id": 1, "Referenced_Release_Number": "1.0" } ],
      "ImportedDeployables": [ { "Application_Id": 2, "Deployable_Id": 1, "ImportedFrom_Application_Id": 1 } ],
      "Builds": [ { "Build_Id": 1, "Application_Id": 1, "Release_Id": 1, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 2, "Application_Id": 2, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "BuildPromotions": [ { "Build_Id": 2, "PipelineStage_Name": "Integration", "PromotionStatus_Name": "Completed" } ],
      "Executions": [ { "Execution_Id": 7, "Build_Id": 1, "Pipeline_Name": "Standard", "PipelineStage_Name": "Integration", "ExecutionStatus_Name": "Normal", "Environment_Id": 1, "CreatedBy_User_Name": "ann" } ],
      "Users": [ { "User_Name": "bob", "Email_Address": "bob@example.test" }, { "User_Name": "cy" } ],
      "Groups": [ { "Group_Name": "ops" } ],
      "UserGroups": [ { "User_Name": "bob", "Group_Name": "ops" }, { "User_Name": "cy", "Group_Name": "ops" } ],
      "Configuration": [ { "Key_Name": "Smtp.FromAddress", "Value_Text": "buildmaster@example.test" } ],
      "Issues": [ { "Application_Id": 1, "Release_Number": "1.0", "Issue_Id": 1, "Title_Text": "Fix <login>", "Closed_Indicator": true } ],
      "ChangeControls": [ { "ChangeControl_Id": 1, "Application_Id": 1, "Release_Number": "1.0", "Group_Name": "DBA", "ChangeControl_Name": "Backup" },
                          { "ChangeControl_Id": 2, "Application_Id": 1, "Release_Number": "1.0", "Group_Name": "Ops", "ChangeControl_Name": "Firewall", "Principal_Name": "ops" } ],
      "ChangeControlEnvironments": [ { "ChangeControl_Id": 1, "Environment_Id": 1 }, { "ChangeControl_Id": 2, "Environment_Id": 1 } ],
      "ChangeControlPerformances": [ { "ChangeControl_Id": 1, "Environment_Id": 1 } ],
      "Variables": [ { "Variable_Name": "Color", "Build_Id": 1, "Variable_Value": "red" }, { "Variable_Name": "Owner", "Application_Id": 1, "Variable_Value": "web team" } ],
      "DeploymentPlans": [ { "DeploymentPlan_Id": 4, "DeploymentPlan_Name": "Notes" } ],
      "DeploymentPlanActions": [ { "DeploymentPlan_Id": 4, "Action_Sequence": 2, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.BuildMaster.CreateReleaseNoteAction Assembly=\"BuildMasterExtensions\" ReleaseNote=\"for $Stage\" />" },
                                 { "DeploymentPlan_Id": 4, "Action_Sequence": 1, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.Variables.SetVariableAction Assembly=\"BuildMasterExtensions\" VariableName=\"Stage\" VariableValue=\"qa\" />" } ]
    }
    """;

    /// <summary>
    /// Path of the data file that bmhost reads and writes through --data; Column reads the same
    /// file back, so every assertion on stored rows sees the state the last run left behind.
    /// </summary>
    private readonly string data = Data(Json);
    /// <summary>
    /// A fresh GUID per instance, and xUnit builds a new instance for each test case, so runs never
    /// share a working directory. Tests put input files under its SRC folder and read generated
    /// output from its TRG folder.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "bmhost-actions-" + Guid.NewGuid().ToString("N"));

    /// <summary>Runs bmhost in build 1 of Core 1.0 (execution 7), in this test's working directory.</summary>
    private string Bm(params string[] args) => Run(new[] { "--data", this.data, "--workdir", this.work, "--app", "Core", "--release", "1.0", "--build", "1", "--execution", "7" }.Concat(args).ToArray());

    /// <summary>
    /// Returns one column of a table as strings, in file order, after applying the filter. A
    /// missing table gives an empty array rather than an error, which the Assert.Empty checks on
    /// never-written tables rely on. Numeric cells come back as their text, so a Build_Id of 1
    /// reads as "1", and a missing property reads as null.
    /// </summary>
    private string[] Column(string table, string column, Func<JToken, bool> where = null) =>
        (JObject.Parse(File.ReadAllText(this.data))[table] ?? new JArray()).Where(where ?? (r => true)).Select(r => (string)r[column]).ToArray();

    [Fact]
    public void CreateNewBuildCreatesAndDeploysABuildOfTheOtherApplication()
    {
        // Api (id 3) has no builds, so its first build is number 1 and, after the two seeded
        // builds, gets Build_Id 3. The final check finds that build promoted to Integration, the
        // first stage of the Standard pipeline.
        var output = Bm("action", "CreateNewBuildAction", "OtherApplicationId=3", "WaitUntilExecutionCompletes=true");
        Assert.Contains("Information: Created build 1 of Api Three.", output);
        Assert.Contains("Information: Execution succeeded for Api 3.0 build 1.", output);
        Assert.EndsWith("Status: Succeeded", output);
        Assert.Equal(new[] { "Integration" }, Column("BuildPromotions", "PipelineStage_Name", r => (int?)r["Build_Id"] == 3));
    }

    [Fact]
    public void PromoteBuildPromotesTheOtherApplicationsBuildToTheStage()
    {
        // Site's build 2 already has a Completed Integration row, so after promotion to Production
        // it has two Completed rows.
        Assert.EndsWith("Status: Succeeded", Bm("action", "PromoteBuildAction", "OtherApplicationId=2", "ToStage=Production"));
        Assert.Equal(new[] { "Completed", "Completed" }, Column("BuildPromotions", "PromotionStatus_Name", r => (int?)r["Build_Id"] == 2));
    }

    [Fact]
    public void CreateNewReleaseCreatesTheNamedReleaseWithItsVariables()
    {
        // Workflow is given as lower-case standard while the pipeline is named Standard, and the
        // variable text $Owner is expected to expand to web team, the variable of Core, which is
        // the run's application.
        Assert.EndsWith("Status: Succeeded", Bm("action", "CreateNewReleaseAction", "ApplicationName=Site", "ReleaseNumber=2.1", "ReleaseName=Autumn", "Workflow=standard",
            "Variables=<Variable Name=\"Tier\">$Owner</Variable>"));
        Assert.Equal(new[] { "Autumn" }, Column("Releases", "Release_Name", r => (string)r["Release_Number"] == "2.1"));
        Assert.Equal(new[] { "web team" }, Column("Variables", "Variable_Value", r => (string)r["Variable_Name"] == "Tier" && (int?)r["Release_Id"] == 4));
        // The new release is Release_Id 4. Its deployables are expected as one row with no
        // referenced release and one referencing Core 1.0, as Site's release 2 does for the
        // imported Lib deployable.
        Assert.Equal(new[] { null, "1.0" }, Column("ReleaseDeployables", "Referenced_Release_Number", r => (int?)r["Release_Id"] == 4));
    }

    [Fact]
    public void AttachReleaseNoteAddsTheNoteToTheReleaseAndBuild()
    {
        Assert.EndsWith("Status: Succeeded", Bm("action", "CreateReleaseNoteAction", "ReleaseNote=Ready for QA"));
        // The note is stored against the context's release 1 and build 1; Build_Id comes back as
        // text through Column.
        Assert.Equal(new[] { "1" }, Column("ReleaseNotes", "Build_Id", r => (string)r["Notes_Text"] == "Ready for QA" && (int?)r["Release_Id"] == 1));
    }

    [Fact]
    public void GenerateReleaseNotesWritesTheHtmlFileToTheTargetDirectory()
    {
        // This first run stores a release note, so the generated file has one to include.
        Bm("action", "CreateReleaseNoteAction", "ReleaseNote=Ready for QA");
        Assert.EndsWith("Status: Succeeded", Bm("action", "GenerateReleaseNotesAction", "FileName=notes.html", "IncludeReleaseNotes=true", "IncludeIssueSummary=true"));
        // The file is written to the working directory's TRG folder. The issue title Fix <login>
        // must appear HTML-encoded, and its Closed_Indicator shows as (Closed).
        var html = File.ReadAllText(Path.Combine(this.work, "TRG", "notes.html"));
        Assert.Contains("<h1>Core One</h1>", html);
        Assert.Contains("<td>1 - Fix &lt;login&gt; (Closed)</td>", html);
        Assert.Contains("<tr><td>1</td><td><b>", html);
        Assert.Contains("Ready for QA", html);
    }

    [Theory]
    [InlineData("ChangeControlGroupName=dba", "Information: Change Controls have been performed.", "Status: Succeeded")]
    [InlineData("ChangeControlGroupName=", "Information: Waiting on Firewall to be performed by ops...", "Status: Failed")]
    public void WaitForChangeControlsWaitsForTheUnperformedOnes(string group, string log, string status)
    {
        // Runs with a 3-second timeout. Core 1.0 has Backup (group DBA, performed) and Firewall
        // (group Ops, principal ops, not performed) in environment 1. The group dba matches DBA
        // despite the different case, which leaves only the performed Backup, so the action
        // succeeds. An empty group takes both change controls, waits on Firewall until the timeout
        // and fails.
        var output = Bm("--timeout", "3", "action", "WaitForChangeControlsAction", group);
        Assert.Contains(log, output);
        Assert.EndsWith(status, output);
    }

    [Fact]
    public void ExecuteDeploymentPlanRunsTheActionsOfThePlan()
    {
        var output = Bm("action", "ExecuteDeploymentPlanAction", "DeploymentPlanId=4");
        // Plan 4's actions run by Action_Sequence, not in seed order. Set $Stage = qa (sequence 1)
        // therefore comes first, and the note action (sequence 2) then expands for $Stage to for
        // qa.
        Assert.StartsWith("Action: Execute Notes Deployment Plan" + Environment.NewLine + "Action: Set $Stage = qa", output);
        Assert.Equal(new[] { "for qa" }, Column("ReleaseNotes", "Notes_Text"));
    }

    [Fact]
    public void SetVariableSetsTheBuildVariable()
    {
        // Color is a variable of build 1, the context's build, so it is updated in place.
        Assert.Contains("Debug: Build variable found, setting \"Color\" to \"green\"...", Bm("action", "SetVariableAction", "VariableName=Color", "VariableValue=green"));
        Assert.Equal(new[] { "green" }, Column("Variables", "Variable_Value", r => (string)r["Variable_Name"] == "Color"));
    }

    [Fact]
    public void SetVariableOfAnotherScopeSetsOnlyAnExecutionVariable()
    {
        // Owner belongs to application 1 rather than to the build. The action therefore leaves
        // that value alone and creates an execution variable for execution 7 instead.
        Assert.Contains("Warning: This variable is out of scope, and thus a new, execution-scoped variable will be created.", Bm("action", "SetVariableAction", "VariableName=Owner", "VariableValue=ops"));
        Assert.Equal(new[] { "web team" }, Column("Variables", "Variable_Value", r => (string)r["Variable_Name"] == "Owner"));
        Assert.Equal(new[] { "ops" }, Column("ExecutionVariables", "Variable_Value", r => (int?)r["Execution_Id"] == 7 && (string)r["Variable_Name"] == "Owner"));
    }

    [Theory]
    [InlineData("RegularExpressionGroup=v", "Information: Variable value set for $Ver.", "4.2.1")]
    [InlineData("RegularExpressionGroup=1", "Information: Variable value set for $Ver.", "4.2.1")]
    [InlineData("RegularExpressionGroup=5", "Error: No successful match of regular expression group with index 5.", null)]
    [InlineData("RegularExpressionGroup=w", "Error: No successful match of regular expression group with name w.", null)]
    public void SetVariableFromFileTakesTheMatchGroup(string group, string log, string value)
    {
        // The action reads its file from the working directory's SRC folder.
        Directory.CreateDirectory(Path.Combine(this.work, "SRC"));
        File.WriteAllText(Path.Combine(this.work, "SRC", "version.txt"), "name=x\nversion=4.2.1\n");
        // The pattern's only group is named v. With no unnamed groups it also gets index 1, so
        // both v and 1 capture 4.2.1. Index 5 and name w match nothing: the action logs an error
        // and stores no variable.
        Assert.Contains(log, Bm("action", "SetVariableFromFileAction", "VariableName=Ver", "FileName=version.txt", @"RegularExpression=version=(?<v>[\d.]+)", group));
        Assert.Equal(value == null ? new string[0] : new[] { value }, Column("ExecutionVariables", "Variable_Value", r => (string)r["Variable_Name"] == "Ver"));
    }

    [Fact]
    public void ManualActionStoresTheTaskAndMailsTheGroupMembers()
    {
        var mail = Path.Combine(this.work, "mail");
        // Group ops has bob, who has an address, and cy, who has none. Only one .eml file is
        // written, addressed to bob, and cy gets a debug line. The task description's markup must
        // arrive HTML-encoded.
        var output = Bm("--mail", mail, "--timeout", "1", "action", "ManualAction", "TaskName=Check DB", "TaskDescription=Look at <tables>", "AssignedToPrincipal=ops");
        Assert.Contains("Debug: Manual task is assigned to \"cy\", but no email address is associated with the user account.", output);
        Assert.Equal(new[] { "Check DB" }, Column("ManualActions", "Task_Name", r => (int?)r["Execution_Id"] == 7));
        var eml = File.ReadAllText(Directory.GetFiles(mail, "*.eml").Single());
        Assert.Contains("To: bob@example.test", eml);
        Assert.Contains("Subject: A manual action requires your attention: Check DB", eml);
        Assert.Contains("Look at &lt;tables&gt;", eml);
    }

    [Fact]
    public void ManualActionForAnUnknownPrincipalStoresNoTask()
    {
        // No user or group is named nobody, so the error is logged and ManualActions stays empty.
        var output = Bm("action", "ManualAction", "TaskName=Check DB", "AssignedToPrincipal=nobody");
        Assert.Contains("Error: The principal \"nobody\" assigned to the \"Check DB\" task could not be found.", output);
        Assert.Empty(Column("ManualActions", "Task_Name"));
    }

    [Fact]
    public void ExecuteShellScriptLogsTheScriptsOutput()
    {
        // The script runs with the working directory's SRC folder as its current directory and
        // sees $Owner as web team. The line it writes to stderr is logged as an error and makes
        // the action fail.
        var output = Bm("action", "ExecuteShellScriptAction", "Script=#!/bin/sh\necho hello $Owner from $(basename $(pwd))\necho oops >&2");
        Assert.Contains("Information: hello web team from SRC", output);
        Assert.Contains("Error: oops", output);
        Assert.EndsWith("Status: Failed", output);
    }

    [Theory]
    [InlineData("true", new[] { "tree/empty/.keep", "tree/full/deep/.keep" })]
    [InlineData("false", new string[0])]
    public void CreateMarkerFilesMarksTheEmptyDirectories(string recurse, string[] markers)
    {
        // Builds tree/empty (no entries), tree/full holding f.txt, and tree/full/deep (no
        // entries). With recursion only empty and deep get a marker, because full holds a file.
        // Without recursion nothing is marked, and tree itself is never marked in either case.
        var tree = Path.Combine(this.work, "SRC", "tree");
        Directory.CreateDirectory(Path.Combine(tree, "empty"));
        Directory.CreateDirectory(Path.Combine(tree, "full", "deep"));
        File.WriteAllText(Path.Combine(tree, "full", "f.txt"), string.Empty);
        Assert.EndsWith("Status: Succeeded", Bm("action", "CreateMarkerFilesAction", "OverriddenSourceDirectory=tree", "MarkerFileName=.keep", "RecurseSubdirectories=" + recurse));
        // Cutting at tree.Length - 4 keeps the tree prefix, so .../SRC/tree/empty/.keep becomes
        // tree/empty/.keep. Backslashes become slashes so the expected paths match on Windows too.
        Assert.Equal(markers, Directory.GetFiles(tree, ".keep", SearchOption.AllDirectories).Select(f => f.Substring(tree.Length - 4).Replace('\\', '/')).OrderBy(f => f));
    }

    [Theory]
    [InlineData("CreateNewBuildAction ApplicationGroupId=1", "Site", "Api")]
    [InlineData("CreateNewBuildAction ApplicationGroupId=2", "Site")]
    [InlineData("CreateNewBuildAction ReleaseNumber=2.0", "Site")]
    [InlineData("CreateNewBuildAction ReleaseNumber=9.9")]
    [InlineData("CreateNewBuildAction OtherApplicationId=3 ReleaseNumber=9.9")]
    public void CreateNewBuildTakesTheGroupsAndReleasesSelected(string args, params string[] applications)
    {
        // The args string is split on single spaces, so no value in these InlineData rows may
        // contain a space.
        Bm(("action " + args).Split(' '));
        // Builds 1 and 2 are seeded, so ids above 2 are the new ones. Application_Id maps to a
        // name by position: 1 Core, 2 Site, 3 Api. Group 1 takes Api directly and Site through its
        // child group 2, while Core belongs to no group. Release 2.0 exists only in Site, and no
        // application has 9.9.
        var created = Column("Builds", "Application_Id", r => (int)r["Build_Id"] > 2).Select(id => new[] { "Core", "Site", "Api" }[int.Parse(id) - 1]);
        Assert.Equal(applications.OrderBy(a => a), created.OrderBy(a => a));
    }

    [Theory]
    [InlineData("PromoteBuildAction ApplicationGroupId=2 ToStage=Production", "Production")]
    [InlineData("PromoteBuildAction ApplicationGroupId=2 ToEnvironmentId=2", "Production")]
    [InlineData("PromoteBuildAction OtherApplicationId=2 ReleaseNumber=9.9")]
    [InlineData("PromoteBuildAction OtherApplicationId=2 FromStage=Production")]
    public void PromoteBuildPromotesTheBuildsSelected(string args, params string[] stages)
    {
        Bm(("action " + args).Split(' '));
        // Only rows with a BuildPromotion_Id count, which leaves out the seeded promotion of build
        // 2. Environment 2 is Production, so ToEnvironmentId=2 is expected to yield the Production
        // stage. FromStage=Production selects nothing, because build 2 has only reached
        // Integration.
        Assert.Equal(stages, Column("BuildPromotions", "PipelineStage_Name", r => r["BuildPromotion_Id"] != null));
    }

    [Theory]
    [InlineData("FailIfCannotCreate=true", "Error: Application \"Api\" does not have a \"Missing\" pipeline.", "Status: Failed")]
    [InlineData("FailIfCannotCreate=false", "Warning: Application \"Api\" does not have a \"Missing\" pipeline.", "Status: Succeeded")]
    public void CreateNewReleaseWithoutThePipelineCreatesNothing(string fail, string log, string status)
    {
        // Api has no pipeline named Missing, so release 3.1 is never created. FailIfCannotCreate
        // decides only whether this is logged as an error that fails the action or as a warning.
        var output = Bm("action", "CreateNewReleaseAction", "OtherApplicationId=3", "ReleaseNumber=3.1", "Workflow=Missing", fail);
        Assert.Contains(log, output);
        Assert.EndsWith(status, output);
        Assert.Empty(Column("Releases", "Release_Number", r => (string)r["Release_Number"] == "3.1"));
    }

    [Theory]
    [InlineData("CreateNewBuildAction OtherApplicationId=3 FailIfCannotCreate=true", "OtherApplicationId=3", "FailIfCannotCreate=True", "ApplicationGroupId=-1")]
    [InlineData("PromoteBuildAction ApplicationGroupId=1 FromStage=Integration ToStage=Production", "ApplicationGroupId=1", "FromStage=Integration", "ToStage=Production")]
    [InlineData("CreateNewReleaseAction ApplicationName=Site ReleaseNumber=2.1 ReleaseName=Autumn Workflow=Standard", "ApplicationName=Site", "ReleaseName=Autumn", "Workflow=Standard")]
    [InlineData("ExecuteDeploymentPlanAction DeploymentPlanId=4", "<option value=\"4\" selected=\"selected\">Notes</option>", "DeploymentPlanId=4")]
    [InlineData("GenerateReleaseNotesAction FileName=notes.html IncludeIssueSummary=true", "FileName=notes.html", "IncludeIssueSummary=True")]
    [InlineData("WaitForChangeControlsAction ChangeControlGroupName=DBA", "ChangeControlGroupName=DBA")]
    [InlineData("SetVariableAction VariableName=Tier VariableValue=gold", "<option value=\"Color\"></option>", "VariableName=Tier", "VariableValue=gold")]
    [InlineData("SetVariableFromFileAction VariableName=V FileName=v.txt MaxLength=20", "FileName=v.txt", "MaxLength=20")]
    [InlineData("ManualAction TaskName=Check AssignedToPrincipal=ops --post ctlPrincipal=bob", "value=\"ops\"", "AssignedToPrincipal=bob", "TaskName=Check")]
    [InlineData("ExecuteShellScriptAction Script=ls Arguments=-l", "Arguments=-l", "IsScriptFile=False", "Script=ls")]
    [InlineData("CreateMarkerFilesAction MarkerFileName=m RecurseSubdirectories=true", "MarkerFileName=m", "RecurseSubdirectories=True")]
    public void EditorsRenderAndReadBackTheirAction(string args, params string[] expected)
    {
        // The edit verb renders the action's editor and reads the action back from it. Expected
        // strings come either from the markup, such as the selected plan option, or from the
        // read-back properties, where booleans print as True or False and an unset
        // ApplicationGroupId as -1. With --post, the posted ctlPrincipal value bob replaces the
        // rendered ops when the action is read back.
        var output = Bm(("edit " + args).Split(' '));
        foreach (var text in expected)
            Assert.Contains(text, output);
    }
}
