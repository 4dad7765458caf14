/*
 * Drives the bmhost test host through HostRun's Run and Data helpers: each test feeds the Json
 * fixture plus command-line arguments, and compares the printed text. The "predicate" verb prints
 * "Predicate: <description>\nResult: <true|false>", evaluated against the app, release, build,
 * deployable and execution options. The "edit" verb prints the bound properties as Name=Value
 * lines, and --post feeds form values back into the editor. Expected results follow from the
 * fixture rows, so changing Json means re-checking the expected results of every test.
 */
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy predicates (the conditions of a plan's action groups) and their editors, through bmhost's predicate and
/// edit verbs.</summary>
public class PredicateTests
{
    /// <summary>A release's sequence is its number as the context's NumericReleaseNumber gives it (the predicates compare
    /// the two).</summary>
    private const string Json = """
    {
      "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.0", "Release_Sequence": 281474976710656, "ReleaseStatus_Name": "Deployed" },
                    { "Release_Id": 2, "Application_Id": 1, "Release_Number": "2.0", "Release_Sequence": 562949953421312, "ReleaseStatus_Name": "Active" },
                    { "Release_Id": 3, "Application_Id": 1, "Release_Number": "3.0", "Release_Sequence": 844424930131968, "ReleaseStatus_Name": "Active" } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Web" } ],
      "ReleaseDeployables": [ { "Release_Id": 2, "Deployable_Id": 1, "InclusionType_Code": "I" } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 2, "Release_Id": 2, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" },
                  { "Build_Id": 3, "Release_Id": 1, "Build_Number": "9", "Build_Sequence": 9, "BuildStatus_Name": "Deployed" } ],
      "BuildPromotions": [ { "Build_Id": 2, "PipelineStage_Name": "Integration", "PromotionStatus_Name": "Completed" },
                           { "Build_Id": 3, "PipelineStage_Name": "Integration", "PromotionStatus_Name": "Completed" } ],
      "Executions": [ { "Execution_Id": 7, "Build_Id": 1, "Pipeline_Name": "Standard", "PipelineStage_Name": "Integration" },
                      { "Execution_Id": 8, "Build_Id": 1, "Pipeline_Name": "Standard", "PipelineStage_Name": "Integration" },
                      { "Execution_Id": 9, "Build_Id": 1, "Pipeline_Name": "Standard", "PipelineStage_Name": "Production" } ],
      "BuildExecution_ActionGroupActions": [ { "Execution_Id": 7, "BuildExecution_ActionGroupAction_Id": 1, "ExecutionStatus_Name": "Normal" },
                                             { "Execution_Id": 7, "BuildExecution_ActionGroupAction_Id": 2, "ExecutionStatus_Name": "Normal" },
                                             { "Execution_Id": 9, "BuildExecution_ActionGroupAction_Id": 3, "ExecutionStatus_Name": "Error" } ],
      "BuildExecution_ActionGroupActionLogEntries": [ { "Execution_Id": 7, "BuildExecution_ActionGroupAction_Id": 2, "LogEntry_Level": 20, "LogEntry_Text": "careful" },
                                                      { "Execution_Id": 9, "BuildExecution_ActionGroupAction_Id": 3, "LogEntry_Level": 20, "LogEntry_Text": "careful" } ],
      "Variables": [ { "Variable_Name": "Color", "Build_Id": 1, "Variable_Value": "red" }, { "Variable_Name": "Blank", "Application_Id": 1, "Variable_Value": " " } ]
    }
    """;

    /// <summary>
    /// Serialized child predicate that is true in Evaluate's context, because release 2.0 has
    /// status Active.
    /// </summary>
    private const string Active = "<Privobex.BuildMaster.Extensibility.Predicates.ReleaseStatusPredicate Assembly=\"BuildMasterExtensions\" TrueStatus=\"Active\" />";
    /// <summary>
    /// Serialized child predicate that is false in that context, because every fixture execution
    /// ran in the Standard pipeline. The group tests append it directly after Active, with no
    /// separator.
    /// </summary>
    private const string OtherPipeline = "<Privobex.BuildMaster.Extensibility.Predicates.WorkflowPredicate Assembly=\"BuildMasterExtensions\" WorkflowName=\"Other\" />";

    /// <summary>
    /// xUnit builds a new instance for each test case, so this is recomputed per case and passed as
    /// --data to every host run.
    /// </summary>
    private readonly string data = Data(Json);

    /// <summary>Evaluates the predicate in build 1 of Core 2.0, deployable Web, in the execution given (7: Integration, run twice).</summary>
    private string Evaluate(string execution, params string[] args) =>
        Run(new[] { "--data", this.data, "--app", "Core", "--release", "2.0", "--build", "1", "--deployable", "Web", "--execution", execution, "predicate" }.Concat(args).ToArray());

    [Theory]
    [InlineData("Release number < 3.0", "true", "ReleaseNumberPredicate", "ComparisonMode=LessThan", "ReleaseNumber=3.0")]
    [InlineData("Release status is 'Active'", "true", "ReleaseStatusPredicate", "TrueStatus=Active")]
    [InlineData("Deployable is included", "true", "DeployablePredicate", "DeployableInclusionType=I")]
    [InlineData("At least one previous action has a warning", "true", "ExecutionStatusPredicate", "TrueCondition=AnyWarnings")]
    [InlineData("Execution is a re-execution.", "true", "ReExecutionPredicate")]
    [InlineData("Execution is a rollback", "true", "RollbackPredicate", "TrueOnRollback=true")]
    [InlineData("$Color = RED", "true", "VariablePredicate", "VariableName=Color", "VariableValue=RED")]
    [InlineData("standard pipeline is selected", "true", "WorkflowPredicate", "WorkflowName=standard")]
    [InlineData("Promotion is not contingent on another promotion", "true", "ContingentPromotionPredicate", "TrueOnContingent=false")]
    [InlineData("All of the following conditions must be met: Release status is 'Active', Other pipeline is selected", "false", "AndGroupPredicate", "Predicates=" + Active + OtherPipeline)]
    [InlineData("Any of the following conditions must be met: Release status is 'Active', Other pipeline is selected", "true", "OrGroupPredicate", "Predicates=" + Active + OtherPipeline)]
    [InlineData("None of the following conditions may be met: Release status is 'Active', Other pipeline is selected", "false", "NotGroupPredicate", "Predicates=" + Active + OtherPipeline)]
    public void PredicateEvaluatesInTheActionContext(string description, string result, params string[] args) =>
        Assert.Equal($"Predicate: {description}\nResult: {result}", Evaluate("7", args));

    /// <summary>
    /// In execution 9, the action in Error also has a level-20 log entry, yet AnyWarnings is false.
    /// A failed action's warnings are not counted separately from its error.
    /// </summary>
    [Theory]
    [InlineData("7", "AllSucceeded=false AnyWarnings=true AnyWarningsOrErrors=true AnyErrors=false NoErrors=true")]
    [InlineData("9", "AllSucceeded=false AnyWarnings=false AnyWarningsOrErrors=true AnyErrors=true NoErrors=false")]
    public void ExecutionStatusCountsAFailedActionOnlyAsAnError(string execution, string expected)
    {
        // Each condition is evaluated in its own host run. Splitting on '\n' takes the second
        // line, and stripping "Result: " keeps only true or false.
        var results = new[] { "AllSucceeded", "AnyWarnings", "AnyWarningsOrErrors", "AnyErrors", "NoErrors" }
            .Select(c => c + "=" + Evaluate(execution, "ExecutionStatusPredicate", "TrueCondition=" + c).Split('\n')[1].Substring("Result: ".Length));
        // Joining the five results with spaces means a single mismatch shows the whole row in the
        // failure message.
        Assert.Equal(expected, string.Join(" ", results));
    }

    /// <summary>
    /// Only the description is checked. TrueStatus Normal and Error must render the same texts as
    /// the newer TrueCondition values.
    /// </summary>
    [Theory]
    [InlineData("Normal", "No previous actions have failed")]
    [InlineData("Error", "At least one previous action has failed")]
    public void ExecutionStatusTakesTheOlderTrueStatus(string status, string description) =>
        Assert.StartsWith("Predicate: " + description, Evaluate("7", "ExecutionStatusPredicate", "TrueStatus=" + status));

    /// <summary>
    /// 9.9 names no release in Json, and the expected result is false even though 2.0 is earlier. ≥
    /// 2.0 and ≠ 2.0 compare the context's own release with itself.
    /// </summary>
    [Theory]
    [InlineData("Release number < 9.9", "false", "ComparisonMode=LessThan", "ReleaseNumber=9.9")]
    [InlineData("Release number ≥ 2.0", "true", "ComparisonMode=GreaterThanOrEqual", "ReleaseNumber=2.0")]
    [InlineData("Release number ≠ 2.0", "false", "ComparisonMode=NotEqual", "ReleaseNumber=2.0")]
    public void ReleaseNumberComparesWithTheConfiguredRelease(string description, string result, params string[] args) =>
        Assert.Equal($"Predicate: {description}\nResult: {result}", Evaluate("7", new[] { "ReleaseNumberPredicate" }.Concat(args).ToArray()));

    /// <summary>
    /// The --deployable option is omitted here. Build 1 has two Integration runs (7 and 8), so
    /// execution 8 is a re-execution; execution 9 is its only Production run. As a rollback, build
    /// 1 in Integration is expected true, since build 2 of the same release has a completed
    /// Integration promotion. Build 1 in Production is false, and build 2 is false with
    /// TrueOnRollback=true, which the false setting inverts.
    /// </summary>
    [Theory]
    [InlineData("1", "8", "true", "ReExecutionPredicate")]
    [InlineData("1", "9", "false", "ReExecutionPredicate")]
    [InlineData("1", "9", "false", "RollbackPredicate", "TrueOnRollback=true")]
    [InlineData("2", "7", "false", "RollbackPredicate", "TrueOnRollback=true")]
    [InlineData("2", "7", "true", "RollbackPredicate", "TrueOnRollback=false")]
    public void ReExecutionAndRollbackLookAtLaterRunsInTheSameStage(string build, string execution, string result, params string[] args) =>
        Assert.EndsWith("Result: " + result, Run(new[] { "--data", this.data, "--app", "Core", "--release", "2.0", "--build", build, "--execution", execution, "predicate" }.Concat(args).ToArray()));

    /// <summary>
    /// A null value concatenates to "VariableValue=". Blank's value is a single space, and it
    /// counts as empty. The undefined Nope also counts as empty. Regex matching is case-sensitive
    /// (^R fails on red), while NotEqual ignores case.
    /// </summary>
    [Theory]
    [InlineData("Blank", "HasValue", null, "false")]
    [InlineData("Blank", "IsEmpty", null, "true")]
    [InlineData("Nope", "IsEmpty", null, "true")]
    [InlineData("Nope", "HasValue", null, "false")]
    [InlineData("Color", "Regex", "^r", "true")]
    [InlineData("Color", "Regex", "^R", "false")]
    [InlineData("Color", "NotEqual", "RED", "false")]
    public void VariableMatchModes(string name, string mode, string value, string result) =>
        Assert.EndsWith("Result: " + result, Evaluate("7", "VariablePredicate", "VariableName=" + name, "MatchMode=" + mode, "VariableValue=" + value));

    /// <summary>
    /// Group predicates are started with no properties, yet their editors still print an empty
    /// Predicates= line. Booleans are written capitalized ("False", "True") so the read-back text
    /// matches exactly.
    /// </summary>
    [Theory]
    [InlineData("ContingentPromotionPredicate", "TrueOnContingent=False")]
    [InlineData("DeployablePredicate", "DeployableInclusionType=R")]
    [InlineData("ExecutionStatusPredicate", "TrueCondition=AnyErrors")]
    [InlineData("ReExecutionPredicate", "IsNotReexecution=True")]
    [InlineData("ReleaseNumberPredicate", "ComparisonMode=LessThan", "ReleaseNumber=2.0")]
    [InlineData("ReleaseStatusPredicate", "TrueStatus=Cancelled")]
    [InlineData("RollbackPredicate", "TrueOnRollback=False")]
    [InlineData("VariablePredicate", "MatchMode=Regex", "VariableName=Color", "VariableValue=^r")]
    [InlineData("WorkflowPredicate", "WorkflowName=Standard")]
    [InlineData("AndGroupPredicate", "Predicates=")]
    [InlineData("OrGroupPredicate", "Predicates=")]
    [InlineData("NotGroupPredicate", "Predicates=")]
    public void EditorReadsBackWhatItWasBoundTo(string type, params string[] properties) =>
        Assert.EndsWith(string.Join("\n", properties), Run(new[] { "--data", this.data, "edit", type }.Concat(properties.Where(p => !p.StartsWith("Predicates="))).ToArray()));

    /// <summary>
    /// The posted value overrides the initial false binding.
    /// </summary>
    [Fact]
    public void ContingentPromotionEditorPostsItsChoice()
    {
        // ctl00$ctl00 is the form field name that the editor's choice is posted under.
        var output = Run("--data", this.data, "edit", "ContingentPromotionPredicate", "TrueOnContingent=false", "--post", "ctl00$ctl00=True");
        // Checks the rendered markup of the option that carries the value True.
        Assert.Contains("value=\"True\" /><label", output);
        // The final Name=Value line shows the posted choice after binding.
        Assert.EndsWith("TrueOnContingent=True", output);
    }

    /// <summary>
    /// The posted field ctl00$ctl05 carries the expression. "(" fails to parse and yields the
    /// invalid-expression message, and an empty value yields the required message, because
    /// MatchMode is Regex.
    /// </summary>
    [Theory]
    [InlineData("ctl00$ctl05=(", "Error: Regular expression is invalid: ")]
    [InlineData("ctl00$ctl05=", "Error: Regular expression is required for the specified matching mode.")]
    public void VariableEditorChecksTheRegularExpression(string post, string problem) =>
        Assert.Contains(problem, Run("--data", this.data, "edit", "VariablePredicate", "VariableName=Color", "MatchMode=Regex", "VariableValue=^r", "--post", post));
}
