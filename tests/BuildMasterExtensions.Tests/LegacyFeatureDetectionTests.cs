/*
 * Runs LegacyFeatureDetectionExecution through the host's execution verb with execution id 12. It
 * then checks the log and the "Legacy.*" rows that the run saved into the data file's
 * Configuration array. One test seeds legacy items of most kinds next to lookalikes that must not
 * be reported. A second checks that a store with nothing legacy resets flags set earlier. A third
 * makes one detector throw and checks that its old flag stays while later sections still run.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy Feature Detection through bmhost's execution verb: what it reports and the legacy flags it saves.</summary>
public class LegacyFeatureDetectionTests
{
    /// <summary>
    /// `{0}` takes the agent type name. Quotes are doubled for the verbatim string and
    /// backslash-escaped because the text sits inside a JSON string.
    /// </summary>
    private const string Agent = @"<Privobex.BuildMaster.Extensibility.Agents.{0} Assembly=\""BuildMasterExtensions\"" HostName=\""127.0.0.1\""/>";

    /// <summary>
    /// Servers: 1 is a legacy TCP agent; 2 is inactive but still legacy; 3 is a current `TcpAgent`
    /// and must not be listed; 4 names a type that cannot load; 5 has type "G", so it counts as a
    /// server group. Schedule type "S" is expected as an SCM trigger and "R" as a recurring build.
    /// The variable bound to an application is legacy, the build-bound one is not. Only pipeline 1
    /// has an importer template.
    /// </summary>
    private static readonly string LegacyStore = @"{
 ""Applications"": [{""Application_Id"": 1, ""Application_Name"": ""Accounts"", ""Active_Indicator"": true}],
 ""Releases"": [{""Release_Id"": 1, ""Application_Id"": 1, ""Release_Number"": ""1.0"", ""Release_Name"": ""First""}],
 ""DeploymentPlans"": [{""DeploymentPlan_Id"": 4, ""DeploymentPlan_Name"": ""Deploy site""}, {""DeploymentPlan_Id"": 5, ""DeploymentPlan_Name"": ""Shared"", ""Active_Indicator"": false}],
 ""ApplicationDeploymentPlans"": [{""DeploymentPlan_Id"": 4, ""Application_Id"": 1}],
 ""Servers"": [
  {""Server_Id"": 1, ""Server_Name"": ""web01"", ""ServerType_Code"": ""S"", ""Active_Indicator"": true, ""Agent_Configuration"": """ + string.Format(Agent, "LegacyTcp.LegacyTcpAgent") + @"""},
  {""Server_Id"": 2, ""Server_Name"": ""web02"", ""ServerType_Code"": ""S"", ""Active_Indicator"": false, ""Agent_Configuration"": """ + string.Format(Agent, "Soap.SoapAgent") + @"""},
  {""Server_Id"": 3, ""Server_Name"": ""app01"", ""ServerType_Code"": ""S"", ""Active_Indicator"": true, ""Agent_Configuration"": """ + string.Format(Agent, "TcpAgent") + @"""},
  {""Server_Id"": 4, ""Server_Name"": ""broken"", ""ServerType_Code"": ""S"", ""Active_Indicator"": true, ""Agent_Configuration"": ""<NoSuch.Agent Assembly=\""BuildMasterExtensions\""/>""},
  {""Server_Id"": 5, ""Server_Name"": ""webfarm"", ""ServerType_Code"": ""G"", ""Active_Indicator"": true}],
 ""BuildSchedules"": [{""Schedule_Id"": 1, ""Application_Id"": 1, ""Schedule_Name"": ""On commit"", ""Schedule_Type"": ""S""}, {""Schedule_Id"": 2, ""Application_Id"": 1, ""Schedule_Name"": ""Nightly"", ""Schedule_Type"": ""R""}],
 ""Providers"": [{""Provider_Id"": 1, ""Provider_Name"": ""Git"", ""ProviderType_Code"": ""SourceControl""}],
 ""ExtensionConfigurations"": [{""ExtensionConfiguration_Id"": 1, ""QualifiedType_Name"": ""Privobex.Old.Config"", ""Profile_Name"": ""Default""}],
 ""VariableDeclarations"": [{""VariableDeclaration_Id"": 1, ""Variable_Name"": ""Region"", ""Scope_Code"": ""A""}, {""VariableDeclaration_Id"": 2, ""Variable_Name"": ""Ticket"", ""Scope_Code"": ""R""}],
 ""Variables"": [{""VariableDefinition_Id"": 7, ""Variable_Name"": ""Owner"", ""Application_Id"": 1, ""Variable_Value"": ""ann""}, {""VariableDefinition_Id"": 8, ""Variable_Name"": ""Color"", ""Build_Id"": 3, ""Variable_Value"": ""blue""}],
 ""Pipelines"": [
  {""Pipeline_Id"": 1, ""Application_Id"": 1, ""Pipeline_Name"": ""Standard"", ""BuildImporterTemplate_Configuration"": ""<Privobex.BuildMaster.Extensibility.BuildImporters.FileSystemBuildImporterTemplate Assembly=\""BuildMasterExtensions\"" ServerId=\""1\""/>""},
  {""Pipeline_Id"": 2, ""Pipeline_Name"": ""Global""}],
 ""ChangeControls"": [{""ChangeControl_Id"": 3, ""Application_Id"": 1, ""Release_Number"": ""1.0"", ""ChangeControl_Name"": ""Backup""}]
}";

    /// <summary>
    /// The fixed execution id is what the run saves as LastExecutionId.
    /// </summary>
    private static string Detect(string data) => Run("--data", data, "--execution", "12", "execution", "LegacyFeatureDetectionExecution");

    /// <summary>
    /// Requires every Configuration key to be longer than "Legacy." and distinct after the prefix
    /// is cut, since `Substring` and `ToDictionary` throw otherwise.
    /// </summary>
    private static Dictionary<string, string> Flags(string data) =>
        ((JArray)JObject.Parse(System.IO.File.ReadAllText(data))["Configuration"]).ToDictionary(r => ((string)r["Key_Name"]).Substring("Legacy.".Length), r => (string)r["Value_Text"]);

    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Fact]
    public void ReportsAndFlagsTheLegacyFeatures()
    {
        var data = Data(LegacyStore);
        // The same data file is passed on, so `Flags` later reads what the run saved into it.
        var log = Detect(data);
        // `StartsWith` covers every section up to the Extensions heading. `EndsWith` covers the
        // closing lines, so whatever the Extensions section lists in between is not fixed. The
        // expected lines include the inactive plan with no application shown as "(global)", the
        // loader's error text for the unloadable agent, and the release shown by its name.
        Assert.StartsWith(Lines(
            "INFO: Beginning legacy feature detection...",
            "Plans:",
            "  WARN: Legacy deployment plans exist:",
            "  WARN: ID: 4;\tName: Deploy site;\tApplication: Accounts",
            "  WARN: ID: 5;\tName: Shared;\tApplication: (global)",
            "Agents:",
            "  WARN: Legacy agents found:",
            "  WARN: ID: 1;\tName: web01;\tError(s): N/A",
            "  WARN: ID: 2;\tName: web02;\tError(s): N/A",
            "  WARN: ID: 4;\tName: broken;\tError(s): Could not load type 'NoSuch.Agent' from assembly 'BuildMasterExtensions, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null'.",
            "SCM Triggers:",
            "  WARN: Legacy SCM triggers found:",
            "  WARN: ID: 1;\tApplication: Accounts;\tName: On commit",
            "URL Triggers:",
            "  INFO: No legacy URL build triggers found.",
            "Recurring Builds:",
            "  WARN: Legacy automated recurring builds found:",
            "  WARN: ID: 2;\tApplication: Accounts;\tName: Nightly",
            "Providers:",
            "  WARN: Legacy SCM providers found:",
            "  WARN: ID: 1;Name: Git",
            "  INFO: No legacy issue tracking providers found.",
            "Server Groups:",
            "  WARN: Legacy server groups or pools found:",
            "  WARN: ID: 5;\tName: webfarm;\tType: Group",
            "Extension Configurations:",
            "  WARN: Legacy configuration profiles found:",
            "  WARN: ID: 1;\tType Name: Privobex.Old.Config;\tProfile Name: Default",
            "Variables:",
            "  WARN: Legacy variable declarations found:",
            "  WARN: ID: 1;\tName: Region;\tScope: Application",
            "  WARN: Legacy variable definitions found:",
            "  WARN: ID: 7;\tName: Owner;\tScope: Application;\tApplication: Accounts",
            "Template Variables:",
            "  WARN: Legacy template variable declarations found:",
            "  WARN: ID: 2;\tName: Ticket;\tScope: Release",
            "Scripts:",
            "  INFO: No legacy scripts found.",
            "Build Importers:",
            "  WARN: Legacy build importers found in pipelines:",
            "  WARN: ID: 1;\tName: Standard;\tApplication: Accounts",
            "Change Controls:",
            "  WARN: Legacy change controls found:",
            "  WARN: ID: 3;\tApplication: Accounts\tRelease: First\tName: Backup;\t",
            "Extensions:"), log);
        Assert.EndsWith(Lines("  INFO: No legacy extensions were detected.", "INFO: Legacy feature detection complete."), log);
        var flags = Flags(data);
        Assert.Equal("12", flags["LastExecutionId"]);
        // Both sides are sorted, so the order in the literal, with Agents last, does not matter.
        // The exact match also means every other flag is not "True", including
        // NoLegacyFeaturesDetected.
        Assert.Equal(new[] { "BuildImporters", "ChangeControls", "DeploymentPlans", "ExtensionConfigurations", "RecurringBuilds", "ScmTriggers", "ServerGroups", "SourceControlProviders", "TemplateVariables", "Variables", "Agents" }.OrderBy(f => f),
            flags.Where(f => f.Value == "True").Select(f => f.Key).OrderBy(f => f));
    }

    [Fact]
    public void NothingLegacyClearsTheFlagsSetBefore()
    {
        // Starts with Agents flagged True and NoLegacyFeaturesDetected False. The only data is a
        // current agent, a build-scoped variable and a pipeline with no importer, and none of them
        // is legacy.
        var data = Data(@"{
 ""Configuration"": [{""Key_Name"": ""Legacy.Agents"", ""Value_Text"": ""True""}, {""Key_Name"": ""Legacy.NoLegacyFeaturesDetected"", ""Value_Text"": ""False""}],
 ""Servers"": [{""Server_Id"": 3, ""Server_Name"": ""app01"", ""ServerType_Code"": ""S"", ""Active_Indicator"": true, ""Agent_Configuration"": """ + string.Format(Agent, "TcpAgent") + @"""}],
 ""Variables"": [{""VariableDefinition_Id"": 8, ""Variable_Name"": ""Color"", ""Build_Id"": 3, ""Variable_Value"": ""blue""}],
 ""Pipelines"": [{""Pipeline_Id"": 2, ""Pipeline_Name"": ""Global""}]}");
        var log = Detect(data);
        Assert.Contains(Lines("Agents:", "  INFO: No legacy agents found."), log);
        Assert.Contains(Lines("Variables:", "  INFO: No legacy variables found."), log);
        // No WARN anywhere confirms that none of the non-legacy items was reported.
        Assert.DoesNotContain("WARN", log);
        var flags = Flags(data);
        // The flags are rewritten on every run, so the earlier True becomes False.
        Assert.Equal("False", flags["Agents"]);
        Assert.Equal("True", flags["NoLegacyFeaturesDetected"]);
    }

    [Fact]
    public void AFailingDetectorKeepsItsFlagAndTheOthersGoOn()
    {
        // "<unclosed" cannot be parsed as XML, so the build importer detector throws.
        var data = Data(@"{
 ""Configuration"": [{""Key_Name"": ""Legacy.BuildImporters"", ""Value_Text"": ""True""}],
 ""Pipelines"": [{""Pipeline_Id"": 1, ""Pipeline_Name"": ""Old"", ""BuildImporterTemplate_Configuration"": ""<unclosed""}]}");
        var log = Detect(data);
        // The error line names the exception type, and the next section, Change Controls, still
        // runs.
        Assert.Contains(Lines("Build Importers:", "  ERROR: Error detecting legacy features: System.Xml.XmlException"), log);
        Assert.Contains(Lines("Change Controls:", "  INFO: No legacy change controls found."), log);
        var flags = Flags(data);
        // The failed detector leaves its earlier True flag as it was. The store is not reported as
        // free of legacy features either.
        Assert.Equal("True", flags["BuildImporters"]);
        Assert.Equal("False", flags["NoLegacyFeaturesDetected"]);
    }
}
