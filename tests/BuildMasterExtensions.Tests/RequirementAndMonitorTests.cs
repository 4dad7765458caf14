/*
 * Runs promotion requirements, repository monitors and property editors through bmhost against one
 * seeded store, and compares the printed status or rendered form. The constructor first puts a
 * zipped Site artifact for build 1 into the host's artifact folder, which the artifact inspection
 * cases read. Most calls use a fresh copy of the store. The monitor test passes the same data file
 * to successive calls, so each build it creates is seen by the next check.
 */
using System.IO;
using System.IO.Compression;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Promotion requirements (with their editors) and repository monitors, through bmhost's requirement, monitor and edit verbs.</summary>
public class RequirementAndMonitorTests
{
    /// <summary>
    /// Release 1.0 of Accounts has three issues, two of them closed. Its two change controls target
    /// Production, and only the DBA one has been performed there. Build 1's latest execution has
    /// one pass and one inconclusive result in "unit" and one pass in "ui". Approved is "True" for
    /// the application but "no" in Production, and change script 2 failed in Production.
    /// </summary>
    private const string Json = """
    {
      "Applications": [ { "Application_Id": 5, "Application_Name": "Accounts", "Active_Indicator": true },
                        { "Application_Id": 6, "Application_Name": "Billing", "Active_Indicator": true, "IssueTracking_Provider_Id": 4 } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 5, "Release_Number": "1.0", "Release_Sequence": 1 },
                    { "Release_Id": 2, "Application_Id": 6, "Release_Number": "2.0", "Release_Sequence": 1 },
                    { "Release_Id": 3, "Application_Id": 5, "Release_Number": "1.1", "Release_Sequence": 2 } ],
      "Builds": [ { "Build_Id": 1, "Release_Id": 1, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" },
                  { "Build_Id": 2, "Release_Id": 1, "Build_Number": "2", "Build_Sequence": 2, "BuildStatus_Name": "Active" },
                  { "Build_Id": 3, "Release_Id": 2, "Build_Number": "1", "Build_Sequence": 1, "BuildStatus_Name": "Active" } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Integration" }, { "Environment_Id": 2, "Environment_Name": "Production" } ],
      "Issues": [ { "Application_Id": 5, "Release_Number": "1.0", "IssueTracker_IssueStatus_Text": "Closed", "Closed_Indicator": true },
                  { "Application_Id": 5, "Release_Number": "1.0", "IssueTracker_IssueStatus_Text": "Resolved", "Closed_Indicator": true },
                  { "Application_Id": 5, "Release_Number": "1.0", "IssueTracker_IssueStatus_Text": "Open", "Closed_Indicator": false },
                  { "Application_Id": 6, "Release_Number": "2.0", "IssueTracker_IssueStatus_Text": "Closed", "Closed_Indicator": true } ],
      "ChangeControls": [ { "ChangeControl_Id": 1, "Application_Id": 5, "Release_Number": "1.0", "Group_Name": "DBA" },
                          { "ChangeControl_Id": 2, "Application_Id": 5, "Release_Number": "1.0", "Group_Name": "Ops" } ],
      "ChangeControlEnvironments": [ { "ChangeControl_Id": 1, "Environment_Id": 2 }, { "ChangeControl_Id": 2, "Environment_Id": 1 }, { "ChangeControl_Id": 2, "Environment_Id": 2 } ],
      "ChangeControlPerformances": [ { "ChangeControl_Id": 1, "Environment_Id": 2 } ],
      "Executions": [ { "Execution_Id": 1, "Build_Id": 1, "PipelineStage_Name": "Integration", "PipelineStageTarget_Index": 0 },
                      { "Execution_Id": 2, "Build_Id": 1, "PipelineStage_Name": "Integration", "PipelineStageTarget_Index": 0 } ],
      "BuildTestResults": [ { "Execution_Id": 1, "Group_Name": "unit", "Test_Name": "a", "TestStatus_Code": "F" },
                            { "Execution_Id": 2, "Group_Name": "unit", "Test_Name": "a", "TestStatus_Code": "P" },
                            { "Execution_Id": 2, "Group_Name": "unit", "Test_Name": "b", "TestStatus_Code": "I" },
                            { "Execution_Id": 2, "Group_Name": "ui", "Test_Name": "c", "TestStatus_Code": "P" } ],
      "Variables": [ { "Application_Id": 5, "Variable_Name": "Approved", "Variable_Value": "True" },
                     { "Application_Id": 5, "Environment_Id": 2, "Variable_Name": "Approved", "Variable_Value": "no" } ],
      "DatabaseChangeScripts": [ { "Script_Id": 1, "Application_Id": 5, "Release_Number": "1.0", "Script_Name": "create" },
                                 { "Script_Id": 2, "Application_Id": 5, "Release_Number": "1.0", "Script_Name": "alter" } ],
      "DatabaseChangeScriptExecutions": [ { "Script_Id": 1, "Environment_Id": 1, "Success_Indicator": true }, { "Script_Id": 2, "Environment_Id": 1, "Success_Indicator": true },
                                          { "Script_Id": 1, "Environment_Id": 2, "Success_Indicator": true }, { "Script_Id": 2, "Environment_Id": 2, "Success_Indicator": false } ],
      "Artifacts": [ { "Build_Id": 1, "Artifact_Name": "Site" } ]
    }
    """;

    /// <summary>
    /// Both contexts target Production. Build 2 has no executions and no artifact row.
    /// </summary>
    private const string Build1 = "--app Accounts --release 1.0 --build 1 --env Production", Build2 = "--app Accounts --release 1.0 --build 2 --env Production";

    /// <summary>Build 1's Site artifact (in the stand-in's artifact library) holds config/app.ini.</summary>
    public RequirementAndMonitorTests()
    {
        // The folder path is application 5, release 1.0, build 1 under the temporary bmhost
        // artifacts root.
        var folder = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts", "5", "1.0", "1");
        var content = Path.Combine(Path.GetTempPath(), "bmhost-site");
        Directory.CreateDirectory(Path.Combine(content, "config"));
        File.WriteAllText(Path.Combine(content, "config", "app.ini"), "mode=release");
        Directory.CreateDirectory(folder);
        // The old zip is deleted first because ZipFile.CreateFromDirectory throws if the
        // destination file already exists.
        File.Delete(Path.Combine(folder, "Site.zip"));
        ZipFile.CreateFromDirectory(content, Path.Combine(folder, "Site.zip"));
    }

    /// <summary>
    /// Empty entries are removed, so doubled spaces in joined contexts are harmless. Without a data
    /// path, each call gets a fresh copy of the store.
    /// </summary>
    private static string Bm(string args, string data = null) =>
        Run(new[] { "--data", data ?? Data(Json) }.Concat(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Theory]
    [InlineData("ChangeControlsPromotionRequirement", "All change controls have been performed.", "Failure: 1/2 change controls performed.")]
    [InlineData("IssueTrackerPromotionRequirement RequiredStatuses=Closed,Resolved", "All issues are closed or resolved.", "NotApproved: 2/3 issues are closed or resolved.")]
    [InlineData("IssuesClosedPromotionRequirement", "All issues are closed.", "Failure: 2/3 issues are closed.")]
    [InlineData("TimeBasedPromotionRequirement", "Promotion may occur at any time.", "Approved: Promotion can occur at this time.")]
    [InlineData("UnitTestsPromotionRequirement", "All unit tests have passed.", "Approved: 2/2 unit tests have passed. (1 test was inconclusive.)")]
    [InlineData("VariablePromotionRequirement VariableName=Approved VariableValue=true", "$Approved = true", "NotApproved: ${Approved} = no (must be true)")]
    [InlineData("ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=config\\app.ini TextMatch=mode=release", "config\\app.ini in the Site artifact contains \"mode=release\".", "Approved: config\\app.ini contains \"mode=release\".")]
    [InlineData("ChangeScriptsPromotionRequirement", "All change scripts have been executed.", "Failure: 1/2 change scripts executed.")]
    public void RequirementsReportTheirStatus(string args, params string[] expected) => Assert.Equal(Lines(expected), Bm(Build1 + " requirement " + args));

    /// <summary>
    /// These contexts have no build.
    /// </summary>
    private const string Integration = "--app Accounts --release 1.0 --env Integration", Billing = "--app Billing --release 2.0";

    [Theory]
    [InlineData(Build1, "ChangeControlsPromotionRequirement GroupName=dba", "Success: 1/1 change controls performed.")]
    [InlineData(Integration, "ChangeControlsPromotionRequirement GroupName=DBA", "NotApplicable: There are no change controls.")]
    [InlineData(Billing, "IssuesClosedPromotionRequirement", "Failure: Issues have not yet been synchronized with the application's issue tracker.")]
    [InlineData(Billing, "IssueTrackerPromotionRequirement", "NotApproved: Issues have not yet been synchronized with the application's issue tracker.")]
    [InlineData("--app Accounts --release 1.1", "IssueTrackerPromotionRequirement RequiredStatuses=Closed", "Approved: There are no issues for this release.")]
    [InlineData(Build1, "IssueTrackerPromotionRequirement", "Approved: There are no required issue statuses configured.")]
    [InlineData(Build1, "UnitTestsPromotionRequirement InconclusiveIsFailure=true", "NotApproved: 2/2 unit tests have passed. (1 test was inconclusive.)")]
    [InlineData(Build1, "UnitTestsPromotionRequirement TestGroupName=api", "Indeterminate: No unit tests in the api were run.")]
    [InlineData(Build2, "UnitTestsPromotionRequirement", "Indeterminate: There was no previous execution.")]
    [InlineData(Integration, "VariablePromotionRequirement VariableName=Approved VariableValue=true", "Approved: ${Approved} = True")]
    [InlineData(Build1, "ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=/config/app.ini TextMatch=debug", "NotApproved: /config/app.ini does not contain \"debug\".")]
    [InlineData(Build1, "ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=app.ini", "NotApproved: The Site artifact has no app.ini file.")]
    [InlineData(Build2, "ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=x RequireOnlyIfArtifactExists=true", "NotApplicable: There is no Site artifact.")]
    [InlineData(Build2, "ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=x", "NotApproved: The Site artifact does not exist.")]
    [InlineData(Integration, "ChangeScriptsPromotionRequirement", "Success: 2/2 change scripts executed.")]
    [InlineData(Billing, "ChangeScriptsPromotionRequirement", "NotApplicable: There are no change scripts.")]
    public void RequirementsFollowTheirRules(string context, string requirement, string status) => Assert.EndsWith(status, Bm(context + " requirement " + requirement));

    [Fact]
    public void TimeBasedRequirementNamesTheConfiguredWeek()
    {
        // Picks a week that is not the current one, so the requirement must fail. On day 10,
        // (10-1)/7+1 is 2, so week 3 is used. On day 3 the current week is 1, so week 2 is used.
        int week = (DateTime.Now.Day - 1) / 7 + 1 == 2 ? 3 : 2;
        Assert.EndsWith($"NotApproved: It is not week {week} of the month.", Bm($"{Build1} requirement TimeBasedPromotionRequirement WeekOfMonth={week}"));
        // Without --app, the requirement verb refuses to run.
        Assert.Equal("error: A promotion needs an application (--app).", Bm("requirement IssuesClosedPromotionRequirement"));
    }

    [Fact]
    public void ScheduledMonitorsStartABuildOrTheJobAtEachCheck()
    {
        var data = Data(Json);
        // Release 1.0 holds builds 1 and 2, and both checks share one data file, so the first
        // check creates build 3 and the second creates build 4.
        Assert.Equal(Lines("Build Trigger", "Scheduled task", "created: build 3 of release 1.0"), Bm("--app Accounts --release 1.0 monitor BuildTriggerMonitor", data));
        Assert.Equal(Lines("Build Trigger", "Scheduled task", "created: build 4 of release 1.0"), Bm("--app Accounts --release 1.0 monitor BuildTriggerMonitor", data));
        // Line endings are normalised so the serialised JSON matches on any OS. The new build's
        // sequence follows its number and its status is Active.
        Assert.Contains("\"Build_Number\": \"4\",\n      \"Build_Sequence\": 4,\n      \"BuildStatus_Name\": \"Active\"", File.ReadAllText(data).Replace("\r\n", "\n"));
        // A system job monitor needs no application context.
        Assert.Equal(Lines("Scheduled Job", "Scheduled task", "started: scheduled job"), Bm("monitor ScheduledJobMonitor", data));
    }

    [Theory]
    [InlineData("--app Accounts monitor ScheduledJobMonitor", "error: ScheduledJobMonitor is for system jobs only: it cannot trigger builds of an application.")]
    [InlineData("--app Accounts monitor BuildTriggerMonitor", "error: BuildTriggerMonitor triggers builds: give the application and release (--app, --release).")]
    public void MonitorsOnlyStartWhatTheyMay(string args, string error) => Assert.Equal(error, Bm(args));

    [Theory]
    [InlineData("ArtifactInspectionPromotionRequirement ArtifactName=Site FileName=a.txt TextMatch=ok", "<input type=\"text\" value=\"a.txt\"", "ArtifactName=Site", "FileName=a.txt", "RequireOnlyIfArtifactExists=False", "TextMatch=ok")]
    [InlineData("ChangeControlsPromotionRequirement", "<div>", "GroupName=")]
    [InlineData("ChangeScriptsPromotionRequirement", "<div>")]
    [InlineData("IssueTrackerPromotionRequirement RequiredStatuses=closed,resolved", "closed\nresolved</textarea>", "RequiredStatuses=closed,resolved")]
    [InlineData("UnitTestsPromotionRequirement TestGroupName=ui", "value=\"ui\"", "InconclusiveIsFailure=False", "TestGroupName=ui")]
    [InlineData("VariablePromotionRequirement VariableName=Approved VariableValue=yes", "<option value=\"Approved\"></option></datalist>", "VariableName=Approved", "VariableValue=yes")]
    [InlineData("TimeBasedPromotionRequirement DayOfMonth=3 DayOfWeekBitMask=34 OccurAfterMinutes=540 OccurBeforeMinutes=1020", "name=\"ctlDayOfWeek\" value=\"Monday,Friday\"",
        "DayOfMonth=3", "DayOfWeekBitMask=34", "OccurAfterMinutes=540", "OccurBeforeMinutes=1020", "WeekOfMonth=0")]
    public void EditorsRenderAndReadBackTheirRequirement(string args, string html, params string[] readBack)
    {
        var output = Bm("edit " + args);
        // The HTML is compared with "\n" newlines, while the read-back lines keep the platform
        // newline.
        Assert.Contains(html, output.Replace(Environment.NewLine, "\n"));
        Assert.EndsWith(Lines(readBack), output);
    }

    [Fact]
    public void TimeBasedEditorReadsPostedDaysAndTimes()
    {
        // Sunday and Tuesday give 1+4 = 5, ctl02 sets the week to 2, and "8:30" becomes 8*60+30 =
        // 510 minutes. The fields that are not posted read back as 0.
        Assert.EndsWith(Lines("DayOfMonth=0", "DayOfWeekBitMask=5", "OccurAfterMinutes=510", "OccurBeforeMinutes=0", "WeekOfMonth=2"),
            Bm("edit TimeBasedPromotionRequirement --post ctlDayOfWeek=Sunday,Tuesday --post ctl00$ctl02=2 --post ctl00$ctl03=8:30"));
        // A mask of 127 sets all seven day bits and is read back unchanged.
        Assert.Contains("DayOfWeekBitMask=127", Bm("edit TimeBasedPromotionRequirement DayOfWeekBitMask=127"));
    }
}
