/*
 * Checks the legacy plan import and the operations it converts to, all run through bmhost. Import
 * wraps one action or predicate in a one-group plan and runs the import-plan verb, which prints
 * the script followed by the import log, so each conversion rule is asserted as exact text. The
 * other tests in the first class run operations in build 2 of Plans 4.1 against a fresh store.
 * They work in a unique working folder with source files and inspect stored rows, zips in the
 * shared artifact library, generated HTML and mail files. The second class tests database and
 * configuration-file operations against a PostgreSQL database that is recreated before each test.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>The legacy plan importer (legacy plans to OtterScript through the action converters and the predicate
/// importer), through bmhost's import-plan verb, and the operations the converters create, through its operation verb.</summary>
public class PlanImporterTests : IDisposable
{
    /// <summary>
    /// Namespace prefixes joined to the short type names the tests write, such as
    /// Artifacts.DeployArtifactAction; the trailing dot lets the join form a full type name.
    /// </summary>
    private const string Actions = "Privobex.BuildMaster.Extensibility.Actions.";
    private const string Predicates = "Privobex.BuildMaster.Extensibility.Predicates.";

    /// <summary>
    /// Plan 5's groups and actions are stored out of order, so the import must sort by their
    /// Sequence values. Group 20 is parallel and targets server 3, a group server (type G), which
    /// gives the async block and the loop over that group's servers. Its second action names server
    /// 2 and so gets its own server block. Group 30 uses a deployable of application 2, hence
    /// Shared::Lib. Group 40 and one action are inactive, so each is wrapped in if false.
    /// </summary>
    private const string Plan = """
    {
      "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true }, { "Application_Id": 2, "Application_Name": "Shared", "Active_Indicator": true } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Web" }, { "Deployable_Id": 2, "Application_Id": 2, "Deployable_Name": "Lib" } ],
      "Servers": [ { "Server_Id": 1, "Server_Name": "web01", "ServerType_Code": "S" }, { "Server_Id": 2, "Server_Name": "web02", "ServerType_Code": "S", "Group_Server_Id": 3 },
                   { "Server_Id": 3, "Server_Name": "farm", "ServerType_Code": "G" } ],
      "Providers": [ { "Provider_Id": 4, "Provider_Name": "Repo" } ],
      "DeploymentPlans": [ { "DeploymentPlan_Id": 5, "DeploymentPlan_Name": "Deploy" } ],
      "DeploymentPlanActionGroups": [
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 20, "DeploymentPlanActionGroup_Sequence": 2, "ActionGroup_Name": "Deploy", "Server_Id": 3, "Deployable_Id": 1, "Parallel_Indicator": true },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 10, "DeploymentPlanActionGroup_Sequence": 1, "ActionGroup_Name": "Build", "ActionGroup_Description": "zip the site", "Server_Id": 1,
          "Predicate_Configuration": "<Privobex.BuildMaster.Extensibility.Predicates.ReleaseNumberPredicate Assembly=\"BuildMasterExtensions\" ComparisonMode=\"NotEqual\" ReleaseNumber=\"1.0\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 30, "DeploymentPlanActionGroup_Sequence": 3, "ActionGroup_Name": "Notes", "Deployable_Id": 2, "Referenced_Application_Id": 2,
          "Predicate_Configuration": "<Privobex.BuildMaster.Extensibility.Predicates.AndGroupPredicate Assembly=\"BuildMasterExtensions\"><Predicates><Privobex.BuildMaster.Extensibility.Predicates.VariablePredicate Assembly=\"BuildMasterExtensions\" VariableName=\"Tier\" VariableValue=\"web\" /><Privobex.BuildMaster.Extensibility.Predicates.RollbackPredicate Assembly=\"BuildMasterExtensions\" TrueOnRollback=\"false\" /></Predicates></Privobex.BuildMaster.Extensibility.Predicates.AndGroupPredicate>" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 40, "DeploymentPlanActionGroup_Sequence": 4, "ActionGroup_Name": "Old", "Active_Indicator": false, "Iterate_Deployables_Indicator": true }
      ],
      "DeploymentPlanActions": [
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 10, "Action_Sequence": 2, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.Artifacts.CreateArtifactAction Assembly=\"BuildMasterExtensions\" ArtifactName=\"Site\" OverriddenSourceDirectory=\"out\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 10, "Action_Sequence": 1, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.SourceControl.GetLatestAction Assembly=\"BuildMasterExtensions\" ProviderId=\"4\" SourcePath=\"/trunk\" ClearTargetDirectory=\"True\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 20, "Action_Sequence": 1, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.Artifacts.DeployArtifactAction Assembly=\"BuildMasterExtensions\" ArtifactName=\"Site\" OverriddenTargetDirectory=\"/srv/web\" DeployAsZipFile=\"True\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 20, "Action_Sequence": 2, "Server_Id": 2, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.Variables.SetVariableAction Assembly=\"BuildMasterExtensions\" VariableName=\"Where\" VariableValue=\"%SRCDIR%\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 30, "Action_Sequence": 1, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.BuildMaster.CreateReleaseNoteAction Assembly=\"BuildMasterExtensions\" ReleaseNote=\"Deployed &quot;Site&quot; to $Where\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 30, "Action_Sequence": 2, "Active_Indicator": false, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.General.ManualAction Assembly=\"BuildMasterExtensions\" TaskName=\"Check\" AssignedToPrincipal=\"ops\" SendEmailNotifications=\"False\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 30, "Action_Sequence": 3, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.General.ExecuteShellScriptAction Assembly=\"BuildMasterExtensions\" ScriptText=\"ls\" />" },
        { "DeploymentPlan_Id": 5, "ActionGroup_Id": 40, "Action_Sequence": 1, "Server_Id": 3, "Action_Configuration": "<Privobex.BuildMaster.Extensibility.Actions.IssueTracking.CloseIssuesAction Assembly=\"BuildMasterExtensions\" />" }
      ]
    }
    """;

    /// <summary>
    /// Store for the operation tests. Plans 4.1 includes Web and only references Lib. Its builds 1
    /// and 2 have Build_Ids 2 and 3, and execution 7 belongs to Build_Id 3. Issue 1 is closed and
    /// issue 2 is open. Group ops has two users, one with an email address and one without.
    /// </summary>
    private const string Operations = """
    {
      "Applications": [ { "Application_Id": 43, "Application_Name": "Plans", "Active_Indicator": true } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 43, "Release_Number": "4.0", "Release_Name": "Old", "Release_Sequence": 1, "ReleaseStatus_Name": "Deployed" },
                    { "Release_Id": 2, "Application_Id": 43, "Release_Number": "4.1", "Release_Name": "New", "Release_Sequence": 2, "ReleaseStatus_Name": "Active", "Pipeline_Name": "Standard" } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 43, "Deployable_Name": "Web" }, { "Deployable_Id": 2, "Application_Id": 43, "Deployable_Name": "Lib" } ],
      "ReleaseDeployables": [ { "Release_Id": 2, "Deployable_Id": 1, "InclusionType_Code": "I" }, { "Release_Id": 2, "Deployable_Id": 2, "InclusionType_Code": "R" } ],
      "Builds": [ { "Build_Id": 2, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 3, "Release_Id": 2, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" } ],
      "Executions": [ { "Execution_Id": 7, "Build_Id": 3, "Pipeline_Name": "Standard", "PipelineStage_Name": "Integration", "CreatedBy_User_Name": "ann" } ],
      "Issues": [ { "Application_Id": 43, "Release_Number": "4.1", "Issue_Id": 1, "Title_Text": "Fix <login>", "Description_Text": "It fails.", "Closed_Indicator": true },
                  { "Application_Id": 43, "Release_Number": "4.1", "Issue_Id": 2, "Title_Text": "Slow", "Closed_Indicator": false } ],
      "ReleaseNotes": [ { "Release_Id": 2, "ReleaseNote_Sequence": 1, "Notes_Text": "First cut", "CreatedBy_User_Name": "ann", "ModifiedBy_User_Name": "ann", "ModifiedOn_Date": "2024-05-01T10:00:00Z" } ],
      "Users": [ { "User_Name": "bob", "Email_Address": "bob@example.test" }, { "User_Name": "cy" } ],
      "Groups": [ { "Group_Name": "ops" } ],
      "UserGroups": [ { "User_Name": "bob", "Group_Name": "ops" }, { "User_Name": "cy", "Group_Name": "ops" } ],
      "Configuration": [ { "Key_Name": "Smtp.FromAddress", "Value_Text": "buildmaster@example.test" } ]
    }
    """;

    /// <summary>
    /// Artifact library shared by every test of application 43, outside the per-test folder;
    /// artifacts are stored by release number and build number, e.g. 4.1/2/Site.zip.
    /// </summary>
    private static readonly string Library = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts", "43");
    /// <summary>
    /// A new folder for each test instance, since xUnit creates one instance per test, so source
    /// files never carry over between tests.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "bmhost-plans-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each instance gets its own store file from Operations, so rows written by one test are never
    /// seen by another.
    /// </summary>
    private readonly string data = Data(Operations);

    /// <summary>The sources of build 2 (SRC/out: a.txt, index.html, sub/b.txt) and of build 1 (SRC/old: a.txt changed, gone.txt).</summary>
    public PlanImporterTests()
    {
        // SRC under the working folder is where operations resolve relative paths such as
        // From=out, and where generated files such as notes.html are written.
        foreach (var (path, text) in new[] { ("out/a.txt", "new"), ("out/index.html", "<html/>"), ("out/sub/b.txt", "b"), ("old/a.txt", "old text"), ("old/gone.txt", "g") })
        {
            // Nested paths like out/sub/b.txt need their folders created before WriteAllText can
            // write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.work, "SRC", path)));
            File.WriteAllText(Path.Combine(this.work, "SRC", path), text);
        }
    }

    public void Dispose()
    {
        // Removes the working folder recursively, with everything the test added to it.
        Directory.Delete(this.work, true);
        // Only tests that create an artifact make the library, and Directory.Delete throws on a
        // missing folder, hence the check.
        if (Directory.Exists(Library))
            Directory.Delete(Library, true);
    }

    /// <summary>Runs an operation in build 2 of Plans 4.1 (execution 7), deployable Web, in this test's working directory.</summary>
    private string Op(params string[] args) =>
        Run(new[] { "--data", this.data, "--workdir", this.work, "--app", "Plans", "--release", "4.1", "--build", "2", "--execution", "7", "--deployable", "Web", "operation" }.Concat(args).ToArray());

    /// <summary>
    /// Rereads the saved store and returns a table's rows, or no rows when the table is absent, as
    /// BuildOutputs is after a failed report.
    /// </summary>
    private JToken[] Rows(string table) => (JObject.Parse(File.ReadAllText(this.data))[table] ?? new JArray()).ToArray();

    /// <summary>The script of a plan whose one group holds the one action (or has the one predicate, over a release note).</summary>
    private static string Import(string action = null, string predicate = null, string configuration = "[]") => Run("--data", Data($$"""
        {
          "Providers": [ { "Provider_Id": 4, "Provider_Name": "Repo" } ],
          "Configuration": {{configuration}},
          "DeploymentPlanActionGroups": [ { "DeploymentPlan_Id": 1, "ActionGroup_Id": 1, "Predicate_Configuration": {{JValue(predicate)}} } ],
          "DeploymentPlanActions": [ { "DeploymentPlan_Id": 1, "ActionGroup_Id": 1, "Action_Configuration": {{JValue(action ?? $"<{Actions}BuildMaster.CreateReleaseNoteAction Assembly='BuildMasterExtensions' ReleaseNote='n' />")}} } ]
        }
        """), "import-plan", "1");

    /// <summary>
    /// Encodes text as a JSON string literal, quoted and escaped, so XML containing quotes can be
    /// spliced into Import's JSON template.
    /// </summary>
    private static string JValue(string text) => new JValue(text).ToString(Newtonsoft.Json.Formatting.None);

    [Fact]
    public void PlanImportsAsOtterScriptWithItsLog()
    {
        // The whole output must match: first the script, then one log line per action. Groups
        // follow their Sequence, so Build comes first. $Where is declared at the top because it is
        // set inside a nested block. The NotEqual 1.0 predicate becomes a release sequence
        // comparison, ClearTargetDirectory=True produces no argument, and %SRCDIR% becomes
        // $SourceDirectory. The shell script has no operation to convert to, so it leaves a
        // comment, an empty block and a Warning log line.
        Assert.Equal("""
            set $Where = "<uninitialized>";
            # Build
            # zip the site
            for server "web01"
            {
                if $CompareReleaseSequence(!=, 1.0)
                {
                    Get-Latest-Source(Provider: "Repo", SourcePath: "/trunk");
                    Create-Artifact(Name: "Site", From: "out");
                }
            }
            with async
            {
                # Deploy
                for deployable "Web"
                {
                    foreach server in @ServersInGroup(farm)
                    {
                        Deploy-Artifact(Name: "Site", To: "/srv/web", DeployAsZipFile: "true");
                        for server "web02"
                        {
                            set $Where = $SourceDirectory;
                        }
                    }
                }
            }
            await;
            # Notes
            for deployable "Shared::Lib"
            {
                if ${Tier} == "web" && !($IsRollback)
                {
                    Create-ReleaseNote(Text: "Deployed `"Site`" to $Where");
                    if false
                    {
                        Manual-Task(Name: "Check", AssignTo: "ops", SendEmail: false);
                    }
                    # Not converted: Run the shell script ''
                    {
                    }
                }
            }
            # Old
            if false
            {
                foreach deployable in @DeployablesInRelease
                {
                    foreach server in @ServersInGroup(farm)
                    {
                        Close-Issues;
                    }
                }
            }
            Information: "Get Latest Source from /trunk" in action group "Build" imported as GetLatestOperation.
            Information: "Create Site Artifact" in action group "Build" imported as CreateArtifactOperation.
            Information: "Deploy Site Artifact" in action group "Deploy" imported as DeployArtifactOperation.
            Information: "Attach Release Note" in action group "Notes" imported as CreateReleaseNoteOperation.
            Information: "Check" in action group "Notes" imported as ManualOperation.
            Warning: "Run the shell script ''" (ExecuteShellScriptAction) in action group "Notes" has no operation to convert to; left out of the script.
            Information: "Close Open Issues for Release" in action group "Old" imported as CloseIssuesOperation.
            """, Run("--data", Data(Plan), "import-plan", "5"));
    }

    /// <summary>The converters' rules: empty paths and default values are left out, flags and legacy references converted,
    /// a provider id wins over the saved name (and a missing provider leaves the name out).</summary>
    [Theory]
    [InlineData("Artifacts.DeployArtifactAction ArtifactName='Site' OverriddenTargetDirectory='' DeployAsZipFile='False' DoNotClearTargetDirectory='True'", "Deploy-Artifact(Name: \"Site\", DoNotClearTarget: true);")]
    [InlineData("Artifacts.CreateArtifactAction ArtifactName='Site' OverriddenSourceDirectory=''", "Create-Artifact(Name: \"Site\");")]
    [InlineData("SourceControl.GetLabeledAction ProviderId='4' ProviderName='Other' SourcePath='/' UserDefinedLabel='%RELNO%.1'", "Get-Labeled-Source(Provider: \"Repo\", Label: \"$RELNO.1\", SourcePath: \"/\", ClearTarget: false);")]
    [InlineData("SourceControl.ApplyLabelAction ProviderId='9' ProviderName='Other' UserDefinedLabel='v1'", "Apply-Label(Label: \"v1\");")]
    [InlineData("SourceControl.BranchAction ProviderName='Other' SourcePath='/trunk' TargetPath='/tags/v1'", "Tag-Path(Provider: \"Other\", SourcePath: \"/trunk\", To: \"/tags/v1\");")]
    [InlineData("IssueTracking.AppendIssueDescriptionAction TextToAppend='Built in %TRGTDIR%' StatusFilter='Open'", "Add-Issue-Comment(Text: \"Built in $TargetDirectory\", InStatus: \"Open\");")]
    [InlineData("Reporting.CompareArtifactsReportingAction ArtifactName='Site' OutputName='Diff' Scope='build'", "Compare-Artifacts(Artifact: \"Site\", Name: \"Diff\", Scope: Build);")]
    [InlineData("Reporting.CompareArtifactsReportingAction ArtifactName='Site' OutputName='Diff' Scope='Release'", "Compare-Artifacts(Artifact: \"Site\", Name: \"Diff\", Scope: Release);")]
    [InlineData("Reporting.ReportFromDirectoryAction OutputName='Docs' OverriddenSourceDirectory='doc' DefaultPage='index.html'", "Attach-Report(Name: \"Docs\", From: \"doc\", DefaultPage: \"index.html\");")]
    [InlineData("BuildMaster.GenerateReleaseNotesAction FileName='notes.html' IncludeIssueSummary='True' ClosedIssuesOnly='True'", "Generate-ReleaseNotes(FileName: \"notes.html\", IncludeIssueSummary: true, ClosedIssuesOnly: true);")]
    [InlineData("General.ManualAction TaskName='Check' TaskDescription='' AssignedToPrincipal='ops'", "Manual-Task(Name: \"Check\", AssignTo: \"ops\");")]
    [InlineData("Database.BackupDatabaseAction ProviderName='Main' DbName='app' OverriddenSourceDirectory='%SRCDIR%' BackupPath='app.bak'", "Backup-Database(Database: \"app\", BackupPath: \"$SourceDirectory/app.bak\", Connection: \"Main\");")]
    [InlineData("Database.RestoreDatabaseAction ProviderId='4' DbName='app' BackupPath='app.bak'", "Restore-Database(Database: \"app\", BackupPath: \"$CurrentDirectory/app.bak\", Connection: \"Repo\");")]
    [InlineData("Database.PackageChangeScriptsAction ProviderType='Privobex.BuildMaster.Extensibility.Providers.Database.PostgreSqlDatabaseProvider,BuildMasterCore' ConnectionString='' OverriddenTargetDirectory='out' IncludeAdditionalScriptFiles='True'",
        "Package-DatabaseChangeScripts(DatabaseType: \"PostgreSQL\", ExecutableName: \"out/bmdbupdate.exe\", AdditionalFiles: $CurrentDirectory);")]
    [InlineData("Database.ExecuteScriptsAction ProviderName='Main' SearchPattern='!old/*.sql' OverriddenSourceDirectory='sql'", "Execute-DatabaseScripts(Exclude: @(\"old/*.sql\"), From: \"sql\", Connection: \"Main\");")]
    [InlineData("Database.ExecuteScriptsAction ProviderName='Main' SearchPattern='*.sql'", "Execute-DatabaseScripts(Include: @(\"**/*.sql\"), Connection: \"Main\");")]
    [InlineData("Configuration.DeployConfigurationFileAction ConfigurationFileName='web' InstanceName='%ENVNAME%' OverriddenSourceDirectory='cfg' CustomFileName='x.cfg'", "Deploy-ConfigurationFile(Name: \"web\", Instance: $ENVNAME, ToDirectory: \"cfg\", ToFileName: \"x.cfg\");")]
    public void ConverterMapsTheActionsSettings(string action, string statement)
    {
        // Splits the row at its first space into the short type name and its attributes, so the
        // Assembly attribute can go between them. For example, "Artifacts.CreateArtifactAction
        // ArtifactName='Site'" becomes an element named prefix plus
        // Artifacts.CreateArtifactAction, with the Assembly attribute followed by
        // ArtifactName='Site', self-closed.
        int space = action.IndexOf(' ');
        Assert.StartsWith("{\n    " + statement + "\n}", Import($"<{Actions}{action.Substring(0, space)} Assembly='BuildMasterExtensions'{action.Substring(space)} />"));
    }

    /// <summary>
    /// The configuration column fills Import's Configuration table; Build: "furthest" appears only
    /// when Artifacts.UseFurthestBuildForReferencedDeployable is True there.
    /// </summary>
    [Theory]
    [InlineData("[]", "Deploy-Artifact(Name: \"Site\");")]
    [InlineData("[ { \"Key_Name\": \"Artifacts.UseFurthestBuildForReferencedDeployable\", \"Value_Text\": \"True\" } ]", "Deploy-Artifact(Name: \"Site\", Build: \"furthest\");")]
    public void DeployArtifactTakesTheFurthestBuildWhenConfigured(string configuration, string statement) =>
        Assert.StartsWith("{\n    " + statement, Import($"<{Actions}Artifacts.DeployArtifactAction Assembly='BuildMasterExtensions' ArtifactName='Site' />", configuration: configuration));

    /// <summary>
    /// The declaration comes before the group's block, so the variable exists outside it; the
    /// assignment stays inside, with %SRCDIR% turned into $SourceDirectory.
    /// </summary>
    [Fact]
    public void SetVariableIsDeclaredAtTheTopAndAssignedInPlace() =>
        Assert.StartsWith("set $Stage = \"<uninitialized>\";\n{\n    set $Stage = \"qa in $SourceDirectory\";\n}",
            Import($"<{Actions}Variables.SetVariableAction Assembly='BuildMasterExtensions' VariableName='Stage' VariableValue='qa in %SRCDIR%' />"));

    /// <summary>Each legacy predicate as the condition of its group; a group of one is unwrapped, a type with no conversion
    /// (release status) is false.</summary>
    [Theory]
    [InlineData("ContingentPromotionPredicate TrueOnContingent='false'", "!($IsContingentPromotion)")]
    [InlineData("DeployablePredicate DeployableInclusionType='R'", "$DeployableStatus == \"Referenced\"")]
    [InlineData("ExecutionStatusPredicate TrueCondition='NoErrors'", "$ExecutionState != \"error\"")]
    [InlineData("ExecutionStatusPredicate TrueCondition='AnyErrors'", "$ExecutionState == \"error\"")]
    [InlineData("ExecutionStatusPredicate TrueCondition='AnyWarningsOrErrors'", "$ExecutionState != \"normal\"")]
    [InlineData("ReExecutionPredicate IsNotReexecution='true'", "!($IsReexecution)")]
    [InlineData("ReleaseNumberPredicate ComparisonMode='LessThanOrEqual' ReleaseNumber='2.0'", "$CompareReleaseSequence(<=, 2.0)")]
    [InlineData("RollbackPredicate TrueOnRollback='true'", "$IsRollback")]
    [InlineData("VariablePredicate VariableName='A' MatchMode='Regex' VariableValue='^x'", "$MatchesRegex(${A}, ^x)")]
    [InlineData("VariablePredicate VariableName='A' MatchMode='IsEmpty'", "${A} == \"\"")]
    [InlineData("WorkflowPredicate WorkflowName='Standard'", "$ToLower($PipelineName) == $ToLower(Standard)")]
    [InlineData("ReleaseStatusPredicate TrueStatus='Active'", "false")]
    [InlineData("OrGroupPredicate><Predicates><P:RollbackPredicate Assembly='BuildMasterExtensions' TrueOnRollback='true' /></Predicates></P:OrGroupPredicate", "$IsRollback")]
    [InlineData("NotGroupPredicate><Predicates><P:RollbackPredicate Assembly='BuildMasterExtensions' TrueOnRollback='true' /><P:ReExecutionPredicate Assembly='BuildMasterExtensions' /></Predicates></P:NotGroupPredicate", "!($IsRollback || $IsReexecution)")]
    [InlineData("OrGroupPredicate><Predicates><P:AndGroupPredicate Assembly='BuildMasterExtensions'><Predicates><P:RollbackPredicate Assembly='BuildMasterExtensions' TrueOnRollback='true' /><P:ReExecutionPredicate Assembly='BuildMasterExtensions' /></Predicates></P:AndGroupPredicate><P:RollbackPredicate Assembly='BuildMasterExtensions' /></Predicates></P:OrGroupPredicate", "($IsRollback && $IsReexecution) || !($IsRollback)")]
    public void PredicateImportsAsTheGroupsCondition(string predicate, string condition)
    {
        // The short name ends at the first space for a leaf predicate, or at '>' for a group
        // predicate, whose row goes on with its child elements.
        int space = predicate.IndexOfAny(new[] { ' ', '>' });
        // Rebuilds the element with the prefix and the Assembly attribute. A group row ends with
        // its closing tag name (ending in Predicate) and needs a final '>', while a leaf row ends
        // with an attribute and is self-closed. For example, "RollbackPredicate
        // TrueOnRollback='true'" becomes the prefixed RollbackPredicate element with Assembly and
        // TrueOnRollback='true', closed by " />".
        var xml = $"<{Predicates}{predicate.Substring(0, space)} Assembly='BuildMasterExtensions'{predicate.Substring(space)}" + (predicate.EndsWith("Predicate") ? ">" : " />");
        // P: in nested tag names expands to the predicate prefix. The condition must open the
        // script, with Import's default release-note action inside. A group of one loses its
        // wrapper, NotGroup over two children gives !(a || b), and an And nested in an Or is
        // parenthesised.
        Assert.StartsWith("if " + condition + "\n{\n", Import(predicate: xml.Replace("P:", Predicates)));
    }

    [Fact]
    public void CreateReleaseNoteAttachesTheNoteToTheReleaseAndBuild()
    {
        // Build 2 of 4.1 is Build_Id 3, so a stored note with Build_Id 3 shows that the build
        // number was resolved to its row, alongside Release_Id 2.
        Assert.EndsWith("Information: Release note created.\nStatus: Normal", Op("Create-ReleaseNote", "Text=Shipped"));
        Assert.Contains(Rows("ReleaseNotes"), r => (string)r["Notes_Text"] == "Shipped" && (int)r["Release_Id"] == 2 && (int?)r["Build_Id"] == 3);
        // Whitespace-only text only warns, and no note is stored.
        Assert.Contains("Warning: Release note text is empty; release note not created.", Op("Create-ReleaseNote", "Text=' '"));
    }

    [Fact]
    public void CreateArtifactZipsTheDirectoryIntoTheLibrary()
    {
        Assert.EndsWith("Information: Artifact successfully created.\nStatus: Normal", Op("Create-Artifact", "Name=Site", "From=out"));
        // The artifact lands in the library under release number and build number, not under
        // Build_Id.
        using var zip = ZipFile.OpenRead(Path.Combine(Library, "4.1", "2", "Site.zip"));
        // Entries are taken relative to From, so none carries an out/ prefix. Separators are
        // normalised to '/', folder entries (ending in '/') are dropped and the names sorted,
        // which leaves just the three files.
        Assert.Equal(new[] { "a.txt", "index.html", "sub/b.txt" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).Where(n => !n.EndsWith("/")).OrderBy(n => n));
        // A separate run with deployable Lib, which 4.1 only references, must refuse to create the
        // artifact.
        Assert.Contains("Error: An Artifact cannot be created for this Deployable because the Deployable is Referenced", Run("--data", this.data, "--workdir", this.work, "--app", "Plans", "--release", "4.1", "--build", "2", "--deployable", "Lib", "operation", "Create-Artifact", "Name=Lib"));
    }

    [Fact]
    public void CompareArtifactsReportsTheChangesSinceThePreviousBuild()
    {
        // Build 2's artifact comes from out and build 1's from old, so comparing build 2 with the
        // build before it finds a.txt changed, gone.txt removed, and index.html and sub/b.txt
        // added.
        Op("Create-Artifact", "Name=Site", "From=out");
        // This run targets build 1 directly, with no execution or deployable flags.
        Run("--data", this.data, "--workdir", this.work, "--app", "Plans", "--release", "4.1", "--build", "1", "operation", "Create-Artifact", "Name=Site", "From=old");
        Assert.EndsWith("Information: Report \"Diff\" saved.\nStatus: Normal", Op("Compare-Artifacts", "Artifact=Site", "Name=Diff", "Scope=Build"));
        // The report is saved as the only BuildOutputs row; its Output_Bytes is a base64 string in
        // the JSON, and the JToken cast turns it into bytes.
        var report = Encoding.UTF8.GetString((byte[])Rows("BuildOutputs").Single()["Output_Bytes"]);
        // Rows are sorted by path and alternate odd and even; the file that only build 1 had is
        // marked error, and the changed and added files are marked information.
        Assert.Contains("<tbody><tr class=\"odd\"><td><div class=\"info-block information\">/a.txt</div></td></tr><tr class=\"even\"><td><div class=\"info-block error\">/gone.txt</div></td></tr>"
            + "<tr class=\"odd\"><td><div class=\"info-block information\">/index.html</div></td></tr><tr class=\"even\"><td><div class=\"info-block information\">/sub/b.txt</div></td></tr></tbody>", report);
        // Release 4.0 has no builds and so no artifact, so release scope ends in a warning.
        Assert.Contains("Warning: A previous release's artifact could not be found", Op("Compare-Artifacts", "Artifact=Site", "Name=Diff", "Scope=Release"));
    }

    [Theory]
    [InlineData("DefaultPage=index.html", "index.html, a.txt, sub/b.txt")]
    [InlineData("DefaultPage=home.html", "Error: Specified default page \"home.html\" does not exist.")]
    public void AttachReportZipsTheDirectoryDefaultPageFirst(string defaultPage, string expected)
    {
        var output = Op("Attach-Report", "Name=Docs", "From=out", defaultPage);
        // A failed run saves no output row, so SingleOrDefault gives null and the error text is
        // checked instead.
        var row = Rows("BuildOutputs").SingleOrDefault();
        if (row == null)
        {
            Assert.Contains(expected, output);
            return;
        }
        // Output_Bytes is read back as bytes and opened as a zip in memory.
        using var zip = new ZipArchive(new MemoryStream((byte[])row["Output_Bytes"]));
        // Entries keep archive order, with the default page first and then the rest, which is why
        // index.html comes before a.txt.
        Assert.Equal(expected, string.Join(", ", zip.Entries.Select(e => e.FullName)));
        // The saved row must carry output type code Z.
        Assert.Equal("Z", (string)row["OutputType_Code"]);
    }

    [Fact]
    public void GenerateReleaseNotesWritesTheClosedIssuesAndNotes()
    {
        // The execution's working directory (a new one here) is made for it.
        var work = Path.Combine(this.work, "new");
        Assert.EndsWith("Information: Release notes document generated.\nStatus: Normal", Run("--data", this.data, "--workdir", work, "--app", "Plans", "--release", "4.1", "--build", "2", "--execution", "7",
            "--deployable", "Web", "operation", "Generate-ReleaseNotes", "FileName=notes.html", "IncludeIssueSummary=true", "IncludeIssueDescriptions=true", "ClosedIssuesOnly=true", "IncludeReleaseNotes=true"));
        // The document is written into SRC under the new working folder.
        var html = File.ReadAllText(Path.Combine(work, "SRC", "notes.html"));
        // The heading pairs the application name with the release name, New, rather than the
        // release number.
        Assert.Contains("<h1>Plans New</h1>", html);
        // Both deployables of 4.1 are listed, the included one and the referenced one.
        Assert.Contains("<tr class=\"odd\"><td>Deployables</td><td>Web<br />Lib</td></tr>", html);
        // ClosedIssuesOnly leaves out open issue 2; the title is HTML-encoded, and its description
        // follows after a line break.
        Assert.Contains("<tr><th>Issues</th></tr><tr><td>1 - Fix &lt;login&gt; (Closed)<br />It fails.</td></tr></table>", html);
        // The note shows its sequence number, its author, its text and its last edit.
        Assert.Contains("<tr><th>Notes</th></tr><tr><td>1</td><td><b>ann: </b>First cut<br />Last edited ann on 2024-05-01", html);
    }

    [Fact]
    public void ManualTaskStoresTheTaskMailsTheGroupAndWaits()
    {
        // --mail points the host at this folder, where each sent message is written as a file.
        var mail = Path.Combine(this.work, "mail");
        Directory.CreateDirectory(mail);
        // --timeout 1 ends the wait on the task, and AssignTo names group ops, whose members are
        // looked up to be mailed.
        var output = Run("--data", this.data, "--workdir", this.work, "--app", "Plans", "--release", "4.1", "--build", "2", "--execution", "7", "--mail", mail, "--timeout", "1", "operation", "Manual-Task", "Name=Check", "AssignTo=ops");
        // A member without an email address is only logged and skipped.
        Assert.Contains("Debug: Manual task is assigned to \"cy\", but no email address is associated with the user account.", output);
        Assert.Contains("Debug: Sending manual task notification email to: bob@example.test", output);
        // The stored task keeps the group as its principal, not its members.
        Assert.Contains(Rows("ManualActions"), r => (string)r["Task_Name"] == "Check" && (string)r["Principal_Name"] == "ops");
        // Exactly one file means one message was sent, to the member who has an address.
        Assert.Contains("Subject: A manual action requires your attention: Check", File.ReadAllText(Directory.GetFiles(mail).Single()));
        // An unknown principal is an error; this run uses Op, which passes no --mail.
        Assert.Contains("Error: The principal \"nobody\" assigned to the \"Check\" task could not be found.", Op("Manual-Task", "Name=Check", "AssignTo=nobody"));
    }
}

/// <summary>The database and configuration operations the converters create, through bmhost's operation verb, against the
/// database privobex_operations that each test makes anew on the PostgreSQL server of PRIVOBEX_TEST_PG.</summary>
public class PlanImporterDatabaseTests : IDisposable
{
    /// <summary>
    /// The server connection string comes from the environment variable named here, falling back to
    /// a local default.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
    /// <summary>
    /// The same server and credentials, pointed at the test database.
    /// </summary>
    private static readonly string Database = new Npgsql.NpgsqlConnectionStringBuilder(Server) { Database = "privobex_operations" }.ConnectionString;

    private readonly string work = Path.Combine(Path.GetTempPath(), "bmhost-dbops-" + Guid.NewGuid().ToString("N"));
    private readonly string data;

    public PlanImporterDatabaseTests()
    {
        // Pooled connections into the old database would keep it open, and PostgreSQL refuses to
        // drop a database with open connections, so the pools are cleared first.
        Npgsql.NpgsqlConnection.ClearAllPools();
        Sql(Server, "DROP DATABASE IF EXISTS privobex_operations");
        Sql(Server, "CREATE DATABASE privobex_operations");
        // The SERIAL column n records insertion order, which Values sorts by.
        Sql(Database, "CREATE TABLE t (n SERIAL, v TEXT)");
        // The working directory of an execution exists.
        Directory.CreateDirectory(Path.Combine(this.work, "SRC"));
        // Provider XML carrying the test database's connection string, with its double quotes
        // escaped so it fits inside the JSON string of DatabaseConnection_Configuration.
        var connection = $"<Privobex.BuildMaster.Extensibility.Providers.Database.PostgreSqlDatabaseProvider Assembly=\"BuildMasterCore\" ConnectionString=\"{Database}\" />".Replace("\"", "\\\"");
        // Release 1.1 in context sits between change scripts for 1.0, 1.1 and 1.2, so only the
        // first two are due; the configuration file's Prod version holds $ApplicationName for
        // expansion.
        this.data = Data($$"""
        {
          "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true } ],
          "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.1", "Release_Name": "One", "ReleaseStatus_Name": "Active" } ],
          "Builds": [ { "Build_Id": 1, "Application_Id": 1, "Release_Id": 1, "Build_Number": "1", "BuildStatus_Name": "Active" } ],
          "DatabaseConnections": [ { "DatabaseConnection_Id": 1, "DatabaseConnection_Name": "Main", "Application_Id": 1, "DatabaseConnection_Configuration": "{{connection}}" } ],
          "DatabaseChangeScripts": [
            { "Script_Id": 1, "Application_Id": 1, "Release_Number": "1.1", "Script_Name": "b fill", "Script_Text": "INSERT INTO t (v) VALUES ('b')" },
            { "Script_Id": 2, "Application_Id": 1, "Release_Number": "1.0", "Script_Name": "z first", "Script_Text": "INSERT INTO t (v) VALUES ('z')" },
            { "Script_Id": 3, "Application_Id": 1, "Release_Number": "1.2", "Script_Name": "later", "Script_Text": "INSERT INTO t (v) VALUES ('later')" } ],
          "ConfigurationFiles": [ { "ConfigurationFile_Id": 1, "Application_Id": 1, "ConfigurationFile_Name": "web", "FilePath_Text": "web.config" } ],
          "ConfigurationFileInstances": [ { "ConfigurationFile_Id": 1, "Instance_Name": "Prod" } ],
          "ConfigurationFileVersions": [ { "ConfigurationFile_Id": 1, "Version_Number": 1, "Instance_Name": "Prod", "File_Text": "<conf app=\"$ApplicationName\" />" } ]
        }
        """);
    }

    /// <summary>
    /// Only the folder is removed here; the database is dropped by the next constructor.
    /// </summary>
    public void Dispose() => Directory.Delete(this.work, true);

    /// <summary>
    /// Runs in build 1 of Core 1.1, with no execution or deployable flags.
    /// </summary>
    private string Op(params string[] args) => Run(new[] { "--data", this.data, "--workdir", this.work, "--app", "Core", "--release", "1.1", "--build", "1", "operation" }.Concat(args).ToArray());

    /// <summary>
    /// Opens a new connection for each call and returns the first column of the first row, from
    /// ExecuteScalar.
    /// </summary>
    private static object Sql(string connectionString, string query)
    {
        using var connection = new Npgsql.NpgsqlConnection(connectionString);
        connection.Open();
        return new Npgsql.NpgsqlCommand(query, connection).ExecuteScalar();
    }

    /// <summary>
    /// Joins v in insertion order, e.g. inserts x then y give "x,y"; on an empty table string_agg
    /// returns NULL, which 'as string' turns into null.
    /// </summary>
    private static string Values() => Sql(Database, "SELECT string_agg(v, ',' ORDER BY n) FROM t") as string;

    /// <summary>
    /// Writes a source file under SRC, creating its folders first.
    /// </summary>
    private void Source(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.work, "SRC", path)));
        File.WriteAllText(Path.Combine(this.work, "SRC", path), text);
    }

    [Fact]
    public void ExecuteStatementRunsOnTheNamedConnection()
    {
        Assert.EndsWith("Information: Statement complete.\nStatus: Normal", Op("Execute-DatabaseStatement", "Connection=Main", "Statement=\"INSERT INTO t (v) VALUES ('x')\""));
        // The insert reached t through connection Main.
        Assert.Equal("x", Values());
        Assert.Contains("Error: There is no database connection named \"Other\".", Op("Execute-DatabaseStatement", "Connection=Other", "Statement=SELECT 1"));
    }

    [Fact]
    public void ExecuteScriptsRunsTheSelectedFilesInPathOrder()
    {
        Source("sql/b.sql", "INSERT INTO t (v) VALUES ('b')");
        Source("sql/a/a.sql", "INSERT INTO t (v) VALUES ('a')");
        Source("sql/old/o.sql", "INSERT INTO t (v) VALUES ('o')");
        Source("sql/notes.txt", "not sql");
        Assert.Contains("Information: Executing 2 script files...", Op("Execute-DatabaseScripts", "Connection=Main", "From=sql", "Include=@('**/*.sql')", "Exclude=@('old/**')"));
        // Files run in path order, a/a.sql before b.sql, so a is inserted first.
        Assert.Equal("a,b", Values());
    }

    [Fact]
    public void ExecuteChangeScriptsRunsTheScriptsUpToTheReleaseOnce()
    {
        // Without InitializeIfNeeded, the run stops on the uninitialised database.
        Assert.Contains("has not been initialized", Op("Execute-DatabaseChangeScripts", "Connection=Main"));
        // Scripts for releases up to 1.1 run, which means 1.0 and 1.1 but not 1.2.
        Assert.Contains("Information: Running 2 Database Change Scripts...", Op("Execute-DatabaseChangeScripts", "Connection=Main", "InitializeIfNeeded=true"));
        // Scripts that already ran are recorded and not run again.
        Assert.Contains("Information: Running 0 Database Change Scripts...", Op("Execute-DatabaseChangeScripts", "Connection=Main"));
        // z (release 1.0) precedes b (release 1.1), so scripts run in release order, not by name
        // or id.
        Assert.Equal("z,b", Values());
    }

    [Fact]
    public void BackupWritesTheFileThatRestoreBringsBack()
    {
        // A row written before the backup must come back after the table is emptied and restored.
        Sql(Database, "INSERT INTO t (v) VALUES ('kept')");
        Assert.EndsWith("Information: Backup complete.\nStatus: Normal", Op("Backup-Database", "Connection=Main", "Database=privobex_operations", "BackupPath=db.dump"));
        Sql(Database, "DELETE FROM t");
        Assert.EndsWith("Information: Restore complete.\nStatus: Normal", Op("Restore-Database", "Connection=Main", "Database=privobex_operations", "BackupPath=db.dump"));
        Assert.Equal("kept", Values());
    }

    [Fact]
    public void PackageChangeScriptsWritesTheUpdaterProgram()
    {
        Assert.EndsWith("Debug: Database updater executable created.\nStatus: Normal", Op("Package-DatabaseChangeScripts", "DatabaseType=PostgreSQL", "ExecutableName=up.exe", "ConnectionString=" + Database));
        // The written file must begin with MZ, the header of a DOS or Windows executable.
        Assert.Equal("MZ", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(this.work, "SRC", "up.exe")), 0, 2));
    }

    [Theory]
    [InlineData("Deploy-ConfigurationFile", "cfg/x.cfg", "ToDirectory=cfg", "ToFileName=x.cfg")]
    [InlineData("Export-ConfigurationFile", "web.config")]
    public void ConfigurationFileIsWrittenWithItsVariablesExpanded(string operation, string file, params string[] args)
    {
        // Deploy-ConfigurationFile writes to the given folder and file name under SRC, while
        // Export-ConfigurationFile uses the file's own path, web.config.
        Assert.EndsWith("Status: Normal", Op(new[] { operation, "Name=web", "Instance=Prod" }.Concat(args).ToArray()));
        // $ApplicationName in the Prod version is expanded to Core.
        Assert.Equal("<conf app=\"Core\" />", File.ReadAllText(Path.Combine(this.work, "SRC", file)));
    }
}
