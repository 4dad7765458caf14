/*
 * Evaluates variable functions through the host's function verb against the default store from
 * Data(). Application, release, build, deployable, environment, execution and working-directory
 * context are passed as options before the verb. Each theory row gives that context, the exact
 * expected output and the function name followed by its arguments. Lists print as @(...), maps as
 * %(...), and failures as "error: " plus the message, which the second theory pins word for word.
 */
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

public class VariableFunctionTests
{
    /// <summary>
    /// The context is split on spaces with empty entries dropped, so an empty context adds nothing
    /// and no context value may contain a space. Argument order is --data, context options,
    /// "function", then the function name and its arguments.
    /// </summary>
    private static string Function(string context, params string[] args) =>
        Run(new[] { "--data", Data() }.Concat(context.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { "function" }).Concat(args).ToArray());

    /// <summary>
    /// Build1 and Build2 are two builds of one release, which is why LastBuildNumber and
    /// PreviousBuildNumber evaluated from build 2 both give 1. Billing has a release but no build.
    /// </summary>
    private const string Build1 = "--app Accounts --release 1.1.0 --build 1", Build2 = "--app Accounts --release 1.1.0 --build 2", Billing = "--app Billing --release 2.1";

    /// <summary>
    /// Working-directory functions derive from --workdir: with /w, the source and current directory
    /// end in a slash while the target and temp directories do not. ExpandVariables replaces
    /// $ApplicationName from context and $Owner from the store. The newline rows compare the exact
    /// characters, not the platform newline.
    /// </summary>
    [Theory]
    [InlineData(Build1, "Accounts", "ApplicationName")]
    [InlineData(Build1, "Customer accounts site", "ApplicationDescription")]
    [InlineData(Build1, "Frontends", "ApplicationGroupName")]
    [InlineData(Build1, "2", "ApplicationId", "Billing")]
    [InlineData(Build1, "@(Accounts, Billing)", "ApplicationsInGroup", "Web")]
    [InlineData(Build1, "@(Billing)", "DependentApplications")]
    [InlineData(Build1, "true", "ApplicationExists", "Legacy", "true")]
    [InlineData(Build1, "1", "BuildNumber")]
    [InlineData(Build1, "1", "BuildNumber", "1.1.0", "furthest")]
    [InlineData(Build2, "1", "LastBuildNumber")]
    [InlineData(Build2, "1", "PreviousBuildNumber")]
    [InlineData(Build1, "blue", "BuildVariable", "Color", "2")]
    [InlineData(Build1, "@(1)", "BuildsInRelease", "1.1.0", "Accounts", "active", "Integration")]
    [InlineData(Build2, "/tmp/bmhost/artifacts/1/1.1.0/2/Site.zip", "ArtifactPath", "Site")]
    [InlineData(Build2, "@(Site)", "ArtifactsInBuild")]
    [InlineData(Build1, "@(Integration, Production)", "ConfigurationFileInstances", "web.config")]
    [InlineData(Build1, "owner=web team", "ConfigurationFileText", "Integration", "web.config")]
    [InlineData(Build1, "2", "ConfigurationFileVersion", "web.config", "9.9")]
    [InlineData(Build1, "@(web.config)", "ConfigurationFiles")]
    [InlineData("", "registry.example.test:443/team", "ContainerSourceServerName", "hub")]
    [InlineData(Build1, "s3cret", "CredentialProperty", "UsernamePassword::Deploy", "Password")]
    [InlineData(Build1, "pub", "CredentialProperty", "GitKey", "PublicKey")]
    [InlineData(Build1 + " --deployable Web", "Web", "DeployableName")]
    [InlineData(Build1 + " --deployable Web", "1", "DeployableId")]
    [InlineData(Billing, "Accounts", "ReferencedApplicationName", "Accounts::Web")]
    [InlineData(Billing, "1", "ReferencedApplicationId", "Web")]
    [InlineData(Billing, "2", "ReferencedBuildNumber", "Web")]
    [InlineData(Billing, "Spring", "ReferencedReleaseName", "Web")]
    [InlineData(Billing, "1.1.0", "ReferencedReleaseNumber", "Web")]
    [InlineData("--env Production", "2", "EnvironmentId")]
    [InlineData("--env Production", "Production", "EnvironmentName")]
    [InlineData("--workdir /w", "/w", "BaseWorkingDirectory")]
    [InlineData("--workdir /w", "/w/SRC/", "CurrentDirectory")]
    [InlineData("--workdir /w", "/w/SRC/", "SourceDirectory")]
    [InlineData("--workdir /w", "/w/TRG", "TargetDirectory")]
    [InlineData("--workdir /w", "/w/TMP", "TempDirectory")]
    [InlineData("--execution 11", "admin", "ExecutionUser")]
    [InlineData("--execution 10", "Warning", "ExecutionStatus", "true")]
    [InlineData("--execution 11", "Standard", "PipelineName")]
    [InlineData("--execution 10", "Integration", "PipelineStageName")]
    [InlineData(Build2, "1.2.3", "PackageVersion", "site-pkg", "stable")]
    [InlineData(Build2, "AAF33A0E719DDC4D9DDD86B1CD03D17503E3286D", "PackageHash", "site-pkg")]
    [InlineData(Build2, "Site package", "PackageProperty", "site-pkg", "title")]
    [InlineData(Build2, "@(%(Name: site-pkg, Version: 1.2.3-rc.1+b5, PackageSource: internal))", "PackagesInBuild")]
    [InlineData(Build1 + " --stage Integration", "first pass", "PromotionComments")]
    [InlineData(Build1, "1", "MajorVersionNumber")]
    [InlineData(Build1, "1", "MinorVersionNumber")]
    [InlineData(Build1, "0", "RevisionNumber")]
    [InlineData(Build1, "@(2.1)", "DependentReleases", "Billing")]
    [InlineData(Billing, "@(Accounts::Web, Api)", "DeployablesInRelease")]
    [InlineData(Build1, "1.0.0", "PreviousReleaseNumber")]
    [InlineData(Build1, "Spring", "ReleaseName")]
    [InlineData(Build1, "1", "ReleaseNumberPart", "minor", "2.1")]
    [InlineData(Build1, "1.1.1", "IncrementReleaseNumber", "1.1.0")]
    [InlineData("", "@(web01, web02)", "ServersInGroup", "webfarm")]
    [InlineData(Build1, "true", "CompareReleaseSequence", ">", "1.0.0")]
    [InlineData("", "false", "IsContingentPromotion")]
    [InlineData(Billing + " --deployable Web", "Referenced", "DeployableStatus")]
    [InlineData(Build2 + " --execution 11", "false", "IsReexecution")]
    [InlineData("--app Accounts --release 1.0.0 --build 1 --execution 11", "true", "IsRollback")]
    [InlineData(Build1, "\n", "LinuxNewLine")]
    [InlineData(Build1, "\r\n", "WindowsNewLine")]
    [InlineData(Build1, "Accounts by web team", "ExpandVariables", "$ApplicationName by $Owner")]
    public void EvaluatesFromTheHost(string context, string expected, params string[] function) => Assert.Equal(expected, Function(context, function));

    /// <summary>
    /// Without context, ApplicationName prints empty while functions that need an application fail.
    /// Unknown names give an empty value, @() or an error depending on the function, and each row
    /// fixes which one. An unknown $Nope in ExpandVariables is left as written. An encrypted
    /// credential property is refused while its plain UserName is returned. IncrementReleaseNumber
    /// fails without a scheme and with MajorMinor turns 1.1 into 1.2.
    /// </summary>
    [Theory]
    [InlineData("", "", "ApplicationName")]
    [InlineData("", "error: No such application: ", "BuildVariable", "Color")]
    [InlineData("", "error: Cannot evaluate $PromotionComments: No application was specified and there is no application in context.", "PromotionComments")]
    [InlineData(Build1, "", "ApplicationId", "Nope")]
    [InlineData(Build1, "@()", "ConfigurationFiles", "Nope")]
    [InlineData(Build1, "error: The specified application (Nope) was not found.", "DependentApplications", "Nope")]
    [InlineData(Build1, "error: Invalid application group: Nope", "ApplicationsInGroup", "Nope")]
    [InlineData(Build1, "error: Missing argument: ApplicationGroupName", "ApplicationsInGroup")]
    [InlineData(Build1, "error: No such variable: Nope", "BuildVariable", "Nope")]
    [InlineData(Build1, "error: Invalid build status", "BuildsInRelease", "1.1.0", "", "bogus")]
    [InlineData(Build1, "error: Invalid operator.", "CompareReleaseSequence", "~", "1.0.0")]
    [InlineData(Build1, "error: There are no credentials named \"Nope\" found in the system.", "CredentialProperty", "Nope", "Password")]
    [InlineData("--env Production", "error: Could not find a UsernamePassword Resource Credentials named \"Scoped\"; this error may occur if you renamed a credential, or the application or environment in context does not match any existing credentials. To resolve, edit this item, property, or operation's configuration, ensure a valid credential for the application/environment in context is selected, and then save.", "CredentialProperty", "UsernamePassword::Scoped", "UserName")]
    [InlineData(Build1, "error: The specified credential property \"Password\" is marked as encrypted and the \"Locked\" credential is not configured to allow access to encrypted values.", "CredentialProperty", "Locked", "Password")]
    [InlineData(Build1, "locker", "CredentialProperty", "Locked", "UserName")]
    [InlineData(Build1, "1", "ReleaseNumberPart", "1")]
    [InlineData(Build1, "", "ReleaseNumberPart", "Major")]
    [InlineData(Build1, "1.2", "IncrementReleaseNumber", "1.1", "MajorMinor")]
    [InlineData("", "error: Could not determine scheme.", "IncrementReleaseNumber", "1.1")]
    [InlineData(Build1, "error: Could not find server group named \"web01\".", "ServersInGroup", "web01")]
    [InlineData(Build1, "$Nope", "ExpandVariables", "$Nope")]
    public void FollowsItsRules(string context, string expected, params string[] function) => Assert.Equal(expected, Function(context, function));

    /// <summary>
    /// Runs an operation instead of a function: Set-ReleaseVariable stores a value that expands two
    /// directory variables. The test then reads the saved store to see the result.
    /// </summary>
    [Fact]
    public void AgentDirectoriesInAnOperation()
    {
        // The data path is kept so the file the operation wrote to can be read after the run.
        var data = Data();
        Run("--data", data, "--app", "Accounts", "--release", "1.1.0", "--execution", "10", "--workdir", "/w", "operation", "Set-ReleaseVariable", "Variable=Dir", "Value=$ApplicationDirectory|$BaseWorkingDirectory");
        // Under execution 10 and workdir /w, ApplicationDirectory is /w/_E10/ and
        // BaseWorkingDirectory is /w/. The quotes match the value as a JSON string in the file.
        Assert.Contains("\"/w/_E10/|/w/\"", System.IO.File.ReadAllText(data));
    }

    [Fact]
    public void DatesAreTodays()
    {
        // Both are compared with the local date when the test runs. Date1 must equal yyyyMMdd
        // exactly, while Date2 only has to start with it.
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Function("", "Date1"));
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), Function("", "Date2"));
    }
}
