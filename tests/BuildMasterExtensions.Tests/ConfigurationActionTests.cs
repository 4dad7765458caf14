/*
 * Runs bmhost's action and edit verbs as build 1 of Core 1.1 in execution 7, against a JSON store
 * of configuration files, their instances and versions. The tests check which file text gets
 * written under the work directory's SRC folder and which deployments are written back into the
 * store. Each test instance has its own store file and work directory, so written files and
 * recorded deployments never leak between tests. The edit tests check that editors render an
 * action's properties and the instances they offer.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy configuration file actions and their editors through bmhost's action and edit verbs: instances of the
/// store written to this machine's working directory.</summary>
public class ConfigurationActionTests
{
    /// <summary>
    /// File 1 has no name and has no Prod version. File 2 is named web, and file 3, on the Db
    /// deployable, is named web.config. File 4 is inactive. Release 1 pins file 2 to version 1,
    /// which is why version 1 is expected, with $ReleaseName and $Stage filled from the release and
    /// execution 7, although version 2 exists.
    /// </summary>
    private const string Json = """
    {
      "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.1", "Release_Name": "One", "ReleaseStatus_Name": "Active" } ],
      "Builds": [ { "Build_Id": 1, "Application_Id": 1, "Release_Id": 1, "Build_Number": "1", "BuildStatus_Name": "Active" } ],
      "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Web" }, { "Deployable_Id": 2, "Application_Id": 1, "Deployable_Name": "Db" } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Test" }, { "Environment_Id": 2, "Environment_Name": "Prod" } ],
      "ExecutionVariables": [ { "Execution_Id": 7, "Variable_Name": "Stage", "Variable_Value": "qa" } ],
      "Privileges": [ { "User_Name": "ann", "Task_Name": "ConfigurationFiles_DeployConfigurationFiles" } ],
      "ConfigurationFiles": [
        { "ConfigurationFile_Id": 1, "Application_Id": 1, "Deployable_Id": 1, "FilePath_Text": "app.ini" },
        { "ConfigurationFile_Id": 2, "Application_Id": 1, "Deployable_Id": 1, "ConfigurationFile_Name": "web", "FilePath_Text": "web.config" },
        { "ConfigurationFile_Id": 3, "Application_Id": 1, "Deployable_Id": 2, "ConfigurationFile_Name": "web.config", "FilePath_Text": "db.config" },
        { "ConfigurationFile_Id": 4, "Application_Id": 1, "Deployable_Id": 1, "FilePath_Text": "old.config", "Active_Indicator": false } ],
      "ConfigurationFileInstances": [
        { "ConfigurationFile_Id": 1, "Instance_Name": "Test", "Environment_Id": 1 }, { "ConfigurationFile_Id": 1, "Instance_Name": "Prod", "Environment_Id": 2 },
        { "ConfigurationFile_Id": 2, "Instance_Name": "Test", "Environment_Id": 1 }, { "ConfigurationFile_Id": 2, "Instance_Name": "Prod", "Environment_Id": 2 },
        { "ConfigurationFile_Id": 3, "Instance_Name": "Test", "Environment_Id": 1 }, { "ConfigurationFile_Id": 4, "Instance_Name": "Test", "Environment_Id": 1 } ],
      "ConfigurationFileVersions": [
        { "ConfigurationFile_Id": 1, "Version_Number": 1, "Instance_Name": "Test", "File_Text": "a=1" },
        { "ConfigurationFile_Id": 2, "Version_Number": 1, "Instance_Name": "Test", "File_Text": "<conf v=\"1\" release=\"$ReleaseName\" stage=\"$Stage\" />" },
        { "ConfigurationFile_Id": 2, "Version_Number": 2, "Instance_Name": "Test", "File_Text": "<conf v=\"2\" />" },
        { "ConfigurationFile_Id": 2, "Version_Number": 1, "Instance_Name": "Prod", "File_Text": "<conf prod=\"1\" />" },
        { "ConfigurationFile_Id": 3, "Version_Number": 1, "Instance_Name": "Test", "File_Text": "db" },
        { "ConfigurationFile_Id": 4, "Version_Number": 1, "Instance_Name": "Test", "File_Text": "old" } ],
      "ReleaseConfigurationFiles": [ { "Release_Id": 1, "ConfigurationFile_Id": 2, "Version_Number": 1 } ]
    }
    """;

    /// <summary>
    /// Data returns a path: Deployed later reads the same file to see what the actions recorded.
    /// </summary>
    private readonly string data = Data(Json);
    private readonly string work = Path.Combine(Path.GetTempPath(), "bmhost-configactions-" + Guid.NewGuid().ToString("N"));

    /// <summary>Runs bmhost in build 1 of Core 1.1 (execution 7), in this test's working directory.</summary>
    private string Bm(params string[] args) => Run(new[] { "--data", this.data, "--workdir", this.work, "--app", "Core", "--release", "1.1", "--build", "1", "--execution", "7" }.Concat(args).ToArray());

    /// <summary>
    /// Returns the texts of every file under SRC/folder, in ordinal order so the file system's
    /// order does not matter, or none if the folder is missing. For example, "&lt;conf ..." sorts
    /// before "a=1" because '&lt;' comes before 'a'.
    /// </summary>
    private string[] Written(string folder = "") => Directory.Exists(Path.Combine(this.work, "SRC", folder))
        ? Directory.GetFiles(Path.Combine(this.work, "SRC", folder), "*", SearchOption.AllDirectories).Select(f => File.ReadAllText(f)).OrderBy(t => t, StringComparer.Ordinal).ToArray()
        : new string[0];

    /// <summary>
    /// Renders each ConfigurationFileDeployments row as its file id and its target path relative to
    /// work, joined with commas, e.g. "2 SRC/web.config". Gives "" when the store has no such rows.
    /// </summary>
    private string Deployed() => string.Join(",", (JObject.Parse(File.ReadAllText(this.data))["ConfigurationFileDeployments"] ?? new JArray()).Select(r => $"{r["ConfigurationFile_Id"]} {r["Target_Path"].ToString().Substring(this.work.Length + 1)}"));

    /// <summary>
    /// "web.config" matches file 2 on Web but file 3 on Db, and "app.ini" finds file 1, which has
    /// no name. CustomFileName replaces the target path under SRC.
    /// </summary>
    [Theory]
    [InlineData("Web", "ConfigurationFileName=web", "SRC/web.config", "<conf v=\"1\" release=\"One\" stage=\"qa\" />", "2")]
    [InlineData("Web", "ConfigurationFileName=web.config", "SRC/web.config", "<conf v=\"1\" release=\"One\" stage=\"qa\" />", "2")]
    [InlineData("Db", "ConfigurationFileName=web.config", "SRC/db.config", "db", "3")]
    [InlineData("Web", "ConfigurationFileName=app.ini CustomFileName=conf/my.ini", "SRC/conf/my.ini", "a=1", "1")]
    [InlineData("Web", "ConfigurationFileId=1", "SRC/app.ini", "a=1", "1")]
    public void DeployConfigurationFileWritesTheInstanceOfTheBestMatchAndRecordsIt(string deployable, string args, string path, string text, string fileId)
    {
        // The case's property string is split on spaces into separate Name=Value arguments.
        var output = Bm(new[] { "--deployable", deployable, "action", "DeployConfigurationFileAction", "InstanceName=Test" }.Concat(args.Split(' ')).ToArray());
        Assert.EndsWith("Status: Succeeded", output);
        Assert.Contains($"for deployable \"{deployable}\".", output);
        Assert.Equal(text, File.ReadAllText(Path.Combine(this.work, path)));
        Assert.Equal(fileId + " " + path, Deployed());
    }

    [Theory]
    [InlineData("ConfigurationFileName=nothing InstanceName=Test", "Error: Could not find nothing configuration file.")]
    [InlineData("ConfigurationFileName=web InstanceName=Staging", "Error: Configuration file web.config has no instance \"Staging\" in version 1.")]
    public void DeployConfigurationFileWithoutTheFileOrInstanceWritesNothing(string args, string log)
    {
        var output = Bm(new[] { "--deployable", "Web", "action", "DeployConfigurationFileAction" }.Concat(args.Split(' ')).ToArray());
        Assert.Contains(log, output);
        Assert.EndsWith("Status: Failed", output);
        Assert.Empty(Written());
        Assert.Equal("", Deployed());
    }

    [Fact]
    public void DeployMultipleConfigurationFilesWritesTheDeployablesActiveFilesWithTheInstance()
    {
        // "test" still finds the Test instances. Inactive file 4 and Db's file 3 are left out.
        Assert.EndsWith("Status: Succeeded", Bm("--deployable", "Web", "action", "DeployAllConfigurationFilesAction", "InstanceName=test", "OverriddenSourceDirectory=all"));
        Assert.Equal(new[] { "<conf v=\"1\" release=\"One\" stage=\"qa\" />", "a=1" }, Written("all"));
        Assert.Equal("1 SRC/all/app.ini,2 SRC/all/web.config", Deployed());
    }

    [Theory]
    [InlineData("false")]
    [InlineData("true", "<conf prod=\"1\" />")]
    public void DeployMultipleConfigurationFilesStopsAtAFailureUnlessToldToResume(string resume, params string[] written)
    {
        // app.ini has no Prod version, so it fails. With resume false nothing at all is written;
        // with resume true, web.config's Prod text is still written.
        var output = Bm("--deployable", "Web", "action", "DeployAllConfigurationFilesAction", "InstanceName=Prod", "ResumeNextOnError=" + resume);
        Assert.Contains("Error: Configuration file app.ini has no instance \"Prod\".", output);
        Assert.EndsWith("Status: Failed", output);
        Assert.Equal(written, Written());
    }

    [Fact]
    public void DeployMultipleConfigurationFilesNeedsADeployable()
    {
        // Without --deployable the action refuses to run and writes nothing.
        Assert.Contains("Error: This action requires its containing action group to specify a deployable.", Bm("action", "DeployAllConfigurationFilesAction", "InstanceName=Test"));
        Assert.Empty(Written());
    }

    [Theory]
    [InlineData("ConfigurationFileName=web.config", "exp/web.config", "<conf v=\"1\" release=\"One\" stage=\"qa\" />")]
    [InlineData("ConfigurationFileName=app.ini CustomFileName=x.ini", "exp/x.ini", "a=1")]
    public void ExportConfigurationFileWritesTheInstanceWithoutRecordingADeployment(string args, string path, string text)
    {
        var output = Bm(new[] { "--deployable", "Web", "action", "ExportConfigurationFileAction", "InstanceName=Test", "OverriddenSourceDirectory=exp" }.Concat(args.Split(' ')).ToArray());
        Assert.Contains("Information: Configuration file exported.", output);
        Assert.Equal(text, File.ReadAllText(Path.Combine(this.work, "SRC", path)));
        // Export writes the file the same way as deploy but records no deployment.
        Assert.Equal("", Deployed());
    }

    [Fact]
    public void ExportConfigurationFileOfAnUnknownNameExportsNothing()
    {
        var output = Bm("--deployable", "Web", "action", "ExportConfigurationFileAction", "ConfigurationFileName=nothing", "InstanceName=Test");
        Assert.Contains("Error: Could not find nothing configuration file.", output);
        Assert.Empty(Written());
    }

    [Theory]
    [InlineData("DeployConfigurationFileAction ConfigurationFileName=web InstanceName=Test CustomFileName=w.config OverriddenSourceDirectory=d",
        "<option value=\"app.ini\"></option><option value=\"web.config\"></option></datalist>", "ConfigurationFileName=web", "CustomFileName=w.config", "InstanceName=Test", "OverriddenSourceDirectory=d")]
    [InlineData("DeployAllConfigurationFilesAction InstanceName=Prod", "<option value=\"Test\"></option><option value=\"Prod\"></option></datalist>", "InstanceName=Prod")]
    [InlineData("ExportConfigurationFileAction ConfigurationFileName=app.ini InstanceName=Prod CustomFileName=x.ini OverriddenSourceDirectory=e",
        "<option value=\"Prod\"></option><option value=\"Test\"></option></datalist>", "ConfigurationFileName=app.ini", "CustomFileName=x.ini", "InstanceName=Prod", "OverriddenSourceDirectory=e")]
    public void EditorsRenderAndReadBackTheirAction(string args, params string[] expected)
    {
        // The whole argument string is split on spaces, so no property value here may contain one.
        var output = Bm(("--deployable Web --user ann edit " + args).Split(' '));
        foreach (var text in expected)
            Assert.Contains(text, output);
    }

    /// <summary>
    /// ann holds the deploy privilege in Privileges and bob holds none, so bob's list of instances
    /// is empty.
    /// </summary>
    [Theory]
    [InlineData("ann", "<datalist id=\"ctl00_ctl06_values\"><option value=\"Prod\"></option><option value=\"Test\"></option></datalist>")]
    [InlineData("bob", "<datalist id=\"ctl00_ctl06_values\"></datalist>")]
    public void TheDeployEditorOffersTheInstancesTheUserMayDeploy(string user, string instances) =>
        Assert.Contains(instances, Bm("--deployable", "Web", "--user", user, "edit", "DeployConfigurationFileAction"));
}
