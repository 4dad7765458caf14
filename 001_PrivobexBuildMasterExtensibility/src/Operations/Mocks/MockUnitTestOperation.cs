/*
 * Records three fake unit test results so that a build shows test results without any real test
 * runner. ExecuteAsync gets the unit test recorder from the context, then records tests #1 to #3
 * in the group named by TestGroupName, with "Mock" as the fallback. FailTest affects only the
 * first test. GetDescription builds its text from the raw configuration strings rather than from
 * the properties.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Mocks;

[Description("Executes mock unit tests.")]
[DisplayName("Mock Unit Test")]
[ScriptAlias("Execute-UnitTests")]
[ScriptNamespace("Mocks", PreferUnqualified = false)]
[MockOperation]
[Undisclosed]
public sealed class MockUnitTestOperation : ExecuteOperation
{
    /// <summary>
    /// Blank leaves the group to the "Mock" fallback used in both ExecuteAsync and GetDescription.
    /// </summary>
    [ScriptAlias("Group")]
    [DisplayName("Test group name")]
    [PlaceholderText("Mock")]
    public string? TestGroupName { get; set; }

    /// <summary>
    /// When true, only "Unit Test #1" is recorded as failed; the other two tests always pass.
    /// </summary>
    [ScriptAlias("Fail")]
    [DisplayName("Force fail tests")]
    [PlaceholderText("Do not fail any tests")]
    public bool FailTest { get; set; }

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        // A context without an IUnitTestRecorder makes the operation throw before it logs or
        // records anything.
        var testRecorder = await context.TryGetServiceAsync<IUnitTestRecorder>()
            ?? throw new InvalidOperationException("Context does not support recording unit tests.");

        this.LogInformation("This operation would be replaced by WindowsSDK::Execute-VSTest, Java::Execute-JUnit, "
            + "or equivalent unit test operation depending on your platform. See "
            + "https://docs.example/docs/buildmaster/builds/tests/unit-tests for more information.");

        this.LogInformation("Running mock unit tests...");

        var groupName = AH.CoalesceString(this.TestGroupName, "Mock");

        // Each result takes the current time as its end time. Durations are fixed at 0.25, 0.5 and
        // 0.33 seconds, so a forced failure gives one Failed and two Passed results.
        await testRecorder.RecordUnitTestAsync(
            groupName: groupName,
            testName: "Unit Test #1",
            status: this.FailTest ? UnitTestStatus.Failed : UnitTestStatus.Passed,
            details: string.Empty,
            endTime: DateTimeOffset.Now,
            duration: TimeSpan.FromSeconds(0.25)
        );

        await testRecorder.RecordUnitTestAsync(
            groupName: groupName,
            testName: "Unit Test #2",
            status: UnitTestStatus.Passed,
            details: string.Empty,
            endTime: DateTimeOffset.Now,
            duration: TimeSpan.FromSeconds(0.5)
        );

        await testRecorder.RecordUnitTestAsync(
            groupName: groupName,
            testName: "Unit Test #3",
            status: UnitTestStatus.Passed,
            details: string.Empty,
            endTime: DateTimeOffset.Now,
            duration: TimeSpan.FromSeconds(0.33)
        );

        this.LogInformation("Mock unit tests complete.");
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        var groupName = AH.CoalesceString(config[nameof(this.TestGroupName)], "Mock");
        // The configured value is compared as a string with ordinal equality against
        // bool.TrueString ("True"). A value such as "true" in another casing therefore adds no "
        // (Force Failure)" suffix.
        var failure = (string)config[nameof(this.FailTest)] == bool.TrueString ? " (Force Failure)" : "";

        return new ExtendedRichDescription(
            new RichDescription("Execute Dummy Unit Tests" + failure),
            new RichDescription("Demonstrate how unit tests are recorded by running tests in the " + groupName + " group.")
        );
    }
}
