/*
 * Recipe that creates a web application with one deployable, named after the application, and
 * wires deployment plans into an existing workflow. The first workflow step gets a plan that
 * labels and fetches source, builds an artifact and deploys it to the chosen server and directory.
 * Every later step gets a plan with empty stop, deploy and start groups. The source, server and
 * path values are set by the wizard editor before Execute runs, and the run ends by creating a
 * setup release tied to the workflow and the deployable.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    using Recipes = Privobex.Util.Recipes;

    [RecipeProperties("Simple Website Application", "An application with a single deployable component that generates basic action groups for releasing a simple web application housed in source control.", RecipeScopes.Application)]
    [CustomEditor(typeof(SimpleWebsiteRecipeEditor))]
    public sealed class SimpleWebsiteRecipe : NewApplicationRecipeBase, IWorkflowCreatingRecipe, IWorkflowRecipe, IApplicationRecipe
    {
        /// <summary>
        /// WorkflowSteps[0] is treated as the build step and gets the build plan. Every later id
        /// gets its own deployment plan.
        /// </summary>
        public string WorkflowName { get; set; }
        /// <summary>
        /// Must hold at least one id, since Execute reads index 0 without a check; an empty array
        /// throws IndexOutOfRangeException.
        /// </summary>
        public int[] WorkflowSteps { get; set; }

        /// <summary>
        /// Id of the workflow whose steps receive the new plans; Execute does not create the
        /// workflow.
        /// </summary>
        public int WorkflowId { get; set; }

        /// <summary>
        /// Sends the user to the new application's page, for example /applications/42/ for id 42.
        /// </summary>
        public override string RedirectUrl => $"/applications/{this.ApplicationId}/";

        /// <summary>
        /// These four are internal, so only code in this assembly, here the wizard editor's
        /// CreateFromForm, fills them.
        /// </summary>
        internal int ScmProviderId { get; set; }
        internal string ScmSourcePath { get; set; }
        internal int TargetServerId { get; set; }
        internal string TargetDeploymentPath { get; set; }

        public override void Execute()
        {
            int deployableId = Recipes.CreateDeployable(this.ApplicationId, this.ApplicationName);

            string deployableName = this.ApplicationName;

            int buildStepId = this.WorkflowSteps[0];

            // Sort order for the non-build steps starts at 2 because the build step is saved with
            // 1. With WorkflowSteps {10, 20, 30}, step 10 gets order 1, step 20 order 2 and step
            // 30 order 3.
            int sortOrder = 2;

            // Build plan: it labels the source first and then gets exactly that label, so the
            // build uses the labeled files. This plan is the first step's.
            int deploymentPlanId = StoredProcs.Plans_CreateOrUpdateDeploymentPlan(null, null, null).Execute().Value;
            // Attaches the new plan to the build step of the workflow; the later steps are
            // attached the same way inside the loop.
            StoredProcs.Workflows_CreateOrUpdateWorkflowStep(WorkflowId, buildStepId, deploymentPlanId, Domains.YN.No, 1).Execute();
            int actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: this.ApplicationName, groupName: "Get " + deployableName + " Source", groupDescription: "Actions in this group will retrieve the website's files from source control into the default working directory. Before that, the code files in source control are labeled/tagged with the release and build number so that the exact files used to create this build can be traced back.");
            Recipes.AddAction(actionGroupId, Recipes.Munging.MungeCoreExAction("Privobex.BuildMaster.Extensibility.Actions.SourceControl.ApplyLabelAction", new { SourcePath = this.ScmSourcePath, UserDefinedLabel = "$ReleaseNumber.$BuildNumber", ProviderId = this.ScmProviderId }));
            Recipes.AddAction(actionGroupId, Recipes.Munging.MungeCoreExAction("Privobex.BuildMaster.Extensibility.Actions.SourceControl.GetLabeledAction", new { SourcePath = this.ScmSourcePath, UserDefinedLabel = "$ReleaseNumber.$BuildNumber", ProviderId = this.ScmProviderId }));
            actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: this.ApplicationName, groupName: "Build " + deployableName, groupDescription: "This group will create an artifact from the files in the default working directory. A marker file is first written to the directory so that the release/build number can be easily identified when deployed to a server. Additional build/compile, unit test, and static analysis actions could be added in this group before the artifact is created.");
            // The marker file holds the same release and build text as the label, and is written
            // before the artifact is created so that it is included in it.
            Recipes.AddAction(actionGroupId, Recipes.Munging.MungeCoreExAction("Privobex.BuildMaster.Extensibility.Actions.Files.CreateFileAction", new { Path = "version.info", Text = "$ReleaseNumber.$BuildNumber" }));
            Recipes.AddAction(actionGroupId, Recipes.Munging.MungeCoreExAction("Privobex.BuildMaster.Extensibility.Actions.Artifacts.CreateArtifactAction", new { ArtifactName = deployableName }));
            actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: this.ApplicationName, groupName: "Deploy " + deployableName, groupDescription: "The artifact will be deployed to the target directory on the target server.");
            // The deploy action is bound to the chosen target server.
            Recipes.AddAction(actionGroupId, this.TargetServerId, Recipes.Munging.MungeCoreExAction("Privobex.BuildMaster.Extensibility.Actions.Artifacts.DeployArtifactAction", new { ArtifactName = deployableName, OverriddenTargetDirectory = this.TargetDeploymentPath }));

            // Each remaining step gets a fresh plan of its own; its three groups are created with
            // no actions, so these plans do nothing until actions are added.
            foreach (int stepId in this.WorkflowSteps.Skip(1))
            {
                deploymentPlanId = StoredProcs.Plans_CreateOrUpdateDeploymentPlan(null, null, null).Execute().Value;
                StoredProcs.Workflows_CreateOrUpdateWorkflowStep(WorkflowId, stepId, deploymentPlanId, Domains.YN.No, sortOrder++).Execute();

                actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: deployableName, groupName: "Stop Application", groupDescription: "Stop/shutdown/disable the application or application servers prior to deployment.");
                actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: deployableName, groupName: "Deploy " + deployableName, groupDescription: "Deploy the artifacts created in the build actions, and then any configuration files needed.");
                actionGroupId = Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: deployableName, groupName: "Start Application", groupDescription: "Start the application or application servers after deployment, and possibly run some post-startup automated testing.");
            }

            // The setup release uses the recipe's ReleaseNumberScheme and includes only the one
            // deployable created at the start.
            Recipes.CreateSetupRelease(this.ApplicationId, this.ReleaseNumberScheme, WorkflowId, new[] { deployableId });
        }
    }
}
