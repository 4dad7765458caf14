/*
 * Recipe that creates an application with one deployable, a new workflow with a step per
 * environment, and a setup release. Each environment gets its own deployment plan with generic,
 * empty action groups, and the last environment is given a promotion requirement that issues be
 * closed.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    using Recipes = Privobex.Util.Recipes;

    [RecipeProperties("Standard Application", "A standard application, the default workflow step ordering, a setup release, and generic action groups.", RecipeScopes.None)]
    [CustomEditor(typeof(StandardApplicationRecipeEditor))]
    public sealed class StandardApplicationRecipe : NewApplicationRecipeBase
    {
        public override void Execute()
        {
            int deployableId = Recipes.CreateDeployable(ApplicationId, ApplicationName);
            int workflowId = Recipes.CreateWorkflow(ApplicationId);

            // Only the first environment's plan gets the source and build groups; with
            // environments A, B and C, A's plan has five groups and B's and C's have three.
            bool first = true;
            List<int> environmentIds = new List<int>();
            // Environments are used in the order the stored procedure returns them, which decides
            // both which one builds and which one gets the requirement.
            foreach (var env in StoredProcs.Environments_GetEnvironments(null).Execute())
            {
                environmentIds.Add(env.Environment_Id);
                int deploymentPlanId = StoredProcs.Plans_CreateOrUpdateDeploymentPlan(null, null, null).Execute().Value;
                Recipes.CreateWorkflowStep(workflowId, env.Environment_Id, deploymentPlanId);

                if (first)
                    Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: ApplicationName, groupName: "Get " + ApplicationName + " Source", groupDescription: "Actions in this group should label or tag a path in source control and then retrieve code from that path.");
                if (first)
                    Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: ApplicationName, groupName: "Build " + ApplicationName, groupDescription: "Here, you can run build/compile actions, unit test, static analysis, and then create artifacts from the resulting output.");
                Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: ApplicationName, groupName: "Stop Application", groupDescription: "Stop/shutdown/disable the application or application servers prior to deployment.");
                Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: ApplicationName, groupName: "Deploy " + ApplicationName, groupDescription: "Deploy the artifacts created in the build actions, and then any configuration files needed.");
                Recipes.CreateDeploymentPlanActionGroup(deploymentPlanId, name: ApplicationName, groupName: "Start Application", groupDescription: "Start the application or application servers after deployment, and possibly run some post-startup automated testing.");

                first = false;
            }

            // With no environments there are no steps and no requirement, but the deployable,
            // workflow and setup release are still created.
            if (environmentIds.Count > 0)
            {
                int closedIssuesEnvId = environmentIds[environmentIds.Count - 1];
                // The requirement is serialized to XML and stored with its description against the
                // last environment in the new workflow.
                var requirement = new IssueTrackerPromotionRequirement { RequiredStatuses = new[] { "Closed" } };
                var requirementXml = Persistence.SerializeToPersistedObjectXml(requirement);
                StoredProcs.Promotions_CreateOrUpdateRequirement(closedIssuesEnvId, requirement.GetDescription().ToString(), workflowId, null, null, requirementXml, null).Execute();
            }

            // The setup release uses the new workflow and only the deployable created above.
            Recipes.CreateSetupRelease(ApplicationId, ReleaseNumberScheme, workflowId, new[] { deployableId });
        }
    }
}
