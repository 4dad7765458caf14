// Plain stand-in of the host's data layer: the older procedures of the Simple Website recipe and its editor.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class StoredProcs
    {
        /// <summary>Makes the environment a step of the workflow (or updates that step): deployed by the plan, at that place
        /// in the step order.</summary>
        public static StoredProc<int> Workflows_CreateOrUpdateWorkflowStep(int workflowId, int environmentId, int deploymentPlanId, YNIndicator a, int sortOrder) => new(() =>
        {
            var step = (JObject)DB.Table("WorkflowSteps").FirstOrDefault(s => (int?)s["Workflow_Id"] == workflowId && (int?)s["Environment_Id"] == environmentId);
            if (step == null)
                DB.Table("WorkflowSteps").Add(step = new JObject { ["Workflow_Id"] = workflowId, ["Environment_Id"] = environmentId });
            step["DeploymentPlan_Id"] = deploymentPlanId;
            step["Step_Sequence"] = sortOrder;
            return 1;
        });

        public static StoredProc<Providers[]> Providers_GetProviders(string providerTypeCode, object a, object b) => new(() => DB.Providers_GetProviders(providerTypeCode, a, b));
    }
}
