/*
 * Runs the Simple Website recipe against a JSON store built from Json, with the wizard's pickers
 * posted, and checks the rows it writes: a workflow, its steps, two deployment plans with their
 * action groups and actions, and a first release. The second test adds a build row to that same
 * store file and runs plan 1 through the action verb. It then checks that the source is labelled,
 * fetched, marked with a version file and deployed. Each instance has its own root folder for the
 * repository, work folder and target, but all instances share the artifact folder under Library,
 * which Dispose removes.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>The Simple Website recipe as bmhost's recipe verb reads it (its wizard's pickers posted) and runs it once the
/// licence check has passed, and the build plan it creates run through the action verb. The repository is the stand-in's folder provider.</summary>
public class SimpleWebsiteRecipeTests : IDisposable
{
    /// <summary>
    /// The {root} placeholder is replaced for each instance so that the folder provider reads this
    /// test's own repo folder. Provider 4 and server 2 are the ids that the posted pickers select.
    /// </summary>
    private const string Json = """
    {
      "Applications": [ { "Application_Id": 70, "Application_Name": "Shop", "Active_Indicator": true } ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Build" }, { "Environment_Id": 2, "Environment_Name": "Test" }, { "Environment_Id": 3, "Environment_Name": "Prod" } ],
      "Providers": [ { "Provider_Id": 4, "Provider_Name": "Repo", "ProviderType_Code": "SourceControl",
        "Provider_Configuration": "<Privobex.BuildMaster.Extensibility.Providers.SourceControl.LabeledFolderSourceControlProvider Assembly='BuildMasterCore' RootPath='{root}/repo'/>" } ],
      "Servers": [ { "Server_Id": 1, "Server_Name": "local", "ServerType_Code": "S", "Active_Indicator": true },
                   { "Server_Id": 2, "Server_Name": "web1", "ServerType_Code": "S", "Active_Indicator": true } ]
    }
    """;

    /// <summary>
    /// The folder is keyed by 71, the id the recipe's new application receives after the existing
    /// 70, as the first test's redirect asserts.
    /// </summary>
    private static readonly string Library = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts", "71");
    /// <summary>
    /// A new GUID for each instance keeps repeated or parallel runs from sharing the repo, work or
    /// target folders.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "bmhost-simple-website-" + Guid.NewGuid().ToString("N"));
    private readonly string data;

    public SimpleWebsiteRecipeTests()
    {
        // Data is given the filled-in store JSON and returns a file path; Store reads that file
        // and the second test writes it back.
        this.data = Data(Json.Replace("{root}", this.root));
        // The trunk folder holds one file, index.html containing "hi". The build plan fetches and
        // deploys this file, and the second test expects it in both the work folder and the target
        // folder.
        Directory.CreateDirectory(Path.Combine(this.root, "repo", "trunk"));
        File.WriteAllText(Path.Combine(this.root, "repo", "trunk", "index.html"), "hi");
    }

    public void Dispose()
    {
        Directory.Delete(this.root, true);
        if (Directory.Exists(Library))
            Directory.Delete(Library, true);
    }

    /// <summary>The wizard's fields: provider, source path, target server, target path; run behind the licence check.</summary>
    private string Recipe(params string[] args) => RunRecipe(this.data, new[] { "SimpleWebsiteRecipe", "ApplicationName=Site", "WorkflowName=Flow" }
        .Concat(args).Concat(new[] { "--post", "ctl07=4", "--post", "ctl08=trunk", "--post", "ctl09=2", "--post", "ctl10=" + this.root + "/www" }).ToArray());

    /// <summary>
    /// Each access re-reads the file, so a test keeps one parsed snapshot in a local variable and
    /// must write it back itself to change the store.
    /// </summary>
    private JObject Store => JObject.Parse(File.ReadAllText(this.data));

    /// <summary>
    /// A missing table gives "" and a null cell gives an empty item, so ",,,,2" means four actions
    /// without a server and a fifth on server 2.
    /// </summary>
    private static string Column(JObject store, string table, string column) => string.Join(",", (store[table] ?? new JArray()).Select(r => (string)r[column]));

    [Fact]
    public void SimpleWebsiteRecipeGivesTheFirstStepTheBuildPlanAndEachLaterStepAnEmptyOne()
    {
        var html = Path.Combine(this.root, "form.html");
        // The html path receives the rendered wizard form, and the recipe's output ends with a
        // redirect to the new application.
        Assert.EndsWith("Redirect: /applications/71/", Recipe("WorkflowSteps=1,3", "--html", html));
        var store = this.Store;
        Assert.Equal(("Flow", 71), ((string)store["Workflows"][0]["Workflow_Name"], (int)store["Workflows"][0]["Application_Id"]));
        // WorkflowSteps=1,3 picks Build and Prod, so step 1 gets plan 1, the build plan, and step
        // 2 gets plan 2.
        Assert.Equal(("1,3", "1,2", "1,2"), (Column(store, "WorkflowSteps", "Environment_Id"), Column(store, "WorkflowSteps", "DeploymentPlan_Id"), Column(store, "WorkflowSteps", "Step_Sequence")));
        Assert.Equal("Get Site Source,Build Site,Deploy Site,Stop Application,Deploy Site,Start Application", Column(store, "DeploymentPlanActionGroups", "ActionGroup_Name"));
        Assert.Equal("1,1,1,2,2,2", Column(store, "DeploymentPlanActionGroups", "DeploymentPlan_Id"));
        // Actions sit only in groups 1 to 3, all of which belong to plan 1, so plan 2's three
        // groups have no actions.
        Assert.Equal("1,1,2,2,3", Column(store, "DeploymentPlanActions", "ActionGroup_Id"));
        Assert.Equal(",,,,2", Column(store, "DeploymentPlanActions", "Server_Id"));
        var actions = store["DeploymentPlanActions"].Select(a => (string)a["Action_Configuration"]).ToArray();
        // The regex takes the type name from each configuration, after "Actions." and up to the
        // next space.
        Assert.Equal(new[] { "SourceControl.ApplyLabelAction", "SourceControl.GetLabeledAction", "Files.CreateFileAction", "Artifacts.CreateArtifactAction", "Artifacts.DeployArtifactAction" },
            actions.Select(a => System.Text.RegularExpressions.Regex.Match(a, @"Actions\.(\S+) ").Groups[1].Value));
        Assert.Contains("SourcePath=\"trunk\" ProviderId=\"4\"", actions[0]);
        Assert.Contains($"OverriddenTargetDirectory=\"{this.root}/www\"", actions[4]);
        // The release hangs off the new workflow and starts at number 0.1.
        Assert.Equal(((int)store["Workflows"][0]["Workflow_Id"], "0.1"), ((int)store["Releases"][0]["Workflow_Id"], (string)store["Releases"][0]["Release_Number"]));
        // The summary shows names looked up from the posted ids: provider 4 is Repo and server 2
        // is web1.
        Assert.Contains("<strong>Source Control Provider: </strong> Repo</p><p><strong>Source Control Path: </strong> trunk</p><p><strong>Deploy to Server: </strong> web1</p>", File.ReadAllText(html));
    }

    [Fact]
    public void TheBuildPlanLabelsGetsMarksPacksAndDeploysTheSource()
    {
        Recipe("WorkflowSteps=1,3");
        var store = this.Store;
        // The recipe creates no build, so build 7 of release 1 is added and saved so that the
        // action verb can resolve release 0.1, build 7.
        store["Builds"] = JArray.Parse("[ { \"Build_Id\": 1, \"Release_Id\": 1, \"Build_Number\": \"7\", \"BuildStatus_Name\": \"Active\" } ]");
        File.WriteAllText(this.data, store.ToString());
        var output = Run("--data", this.data, "--app", "Site", "--release", "0.1", "--build", "7", "--execution", "1", "--workdir", Path.Combine(this.root, "wd"),
            "action", "ExecuteDeploymentPlanAction", "DeploymentPlanId=1");
        Assert.EndsWith("Status: Succeeded", output);
        // The label is the release number followed by the build number: 0.1 and 7 give 0.1.7.
        Assert.Contains("Information: Applying label \"0.1.7\" to path \"trunk\" ...", output);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(this.root, "wd", "TRG", "index.html")));
        // The version file in the posted target folder www carries the same label.
        Assert.Equal("0.1.7", File.ReadAllText(Path.Combine(this.root, "www", "version.info")));
    }
}
