// Plain stand-in of the host's helper library (Privobex): what recipes create (deployables, workflows, plans' action
// groups, the setup release), on the store's rows, and deleting a folder.
using System.IO;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;

namespace Privobex
{
    public static partial class Util
    {
        public static partial class Files
        {
            /// <summary>Deletes the folder and all in it; a missing folder is no error.</summary>
            public static void DeleteFolder(string path)
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
        }

        public static partial class Recipes
        {
            public static int CreateDeployable(int applicationId, string name) =>
                DB.Insert("Deployables", "Deployable_Id", new { Application_Id = applicationId, Deployable_Name = name });

            /// <summary>A workflow of the application, named after it.</summary>
            public static int CreateWorkflow(int applicationId) =>
                DB.Insert("Workflows", "Workflow_Id", new { Application_Id = applicationId, Workflow_Name = ApplicationCache.GetApplication(applicationId)?.Application_Name });

            /// <summary>The environment as the workflow's next step, deployed by the plan.</summary>
            public static void CreateWorkflowStep(int workflowId, int environmentId, int deploymentPlanId) => DB.Table("WorkflowSteps").Add(Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                Workflow_Id = workflowId,
                Environment_Id = environmentId,
                DeploymentPlan_Id = deploymentPlanId,
                Step_Sequence = DB.Table("WorkflowSteps").Where(s => (int?)s["Workflow_Id"] == workflowId).Select(s => (int?)s["Step_Sequence"] ?? 0).DefaultIfEmpty(0).Max() + 1,
            }));

            /// <summary>The plan's next action group (for the deployable of that name); gives its id.</summary>
            public static int CreateDeploymentPlanActionGroup(int deploymentPlanId, string name, string groupName, string groupDescription) =>
                DB.Insert("DeploymentPlanActionGroups", "ActionGroup_Id", new
                {
                    DeploymentPlan_Id = deploymentPlanId,
                    ActionGroup_Sequence = DB.Table("DeploymentPlanActionGroups").Count(g => (int?)g["DeploymentPlan_Id"] == deploymentPlanId) + 1,
                    ActionGroup_Name = groupName,
                    ActionGroup_Description = groupDescription,
                    Deployable_Name = name,
                });

            /// <summary>The application's first release in the scheme (0.0.1 or 0.1, today's date for a date-based one), active,
            /// following the workflow, with the deployables.</summary>
            public static void CreateSetupRelease(int applicationId, string releaseNumberScheme, int workflowId, int[] deployableIds)
            {
                string releaseNumber = API.Releases.GetNextReleaseNumber(null, releaseNumberScheme);
                int releaseId = DB.Insert("Releases", "Release_Id", new
                {
                    Application_Id = applicationId,
                    Release_Number = releaseNumber,
                    Release_Sequence = DB.NumericReleaseNumber(releaseNumber),
                    ReleaseStatus_Name = BuildMaster.Data.Domains.ReleaseStatus.Active,
                    Workflow_Id = workflowId,
                });
                foreach (int deployableId in deployableIds)
                    DB.Table("ReleaseDeployables").Add(Newtonsoft.Json.Linq.JObject.FromObject(new { Release_Id = releaseId, Deployable_Id = deployableId, InclusionType_Code = BuildMaster.Data.Domains.DeployableInclusionTypes.Included }));
            }
        }
    }
}
