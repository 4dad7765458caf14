// Plain stand-in of the host's data layer: the older stored procedures that recipes call, on the store's rows.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class StoredProcs
    {
        /// <summary>Creates a plan (no id) or renames one; gives its id.</summary>
        public static StoredProc<int?> Plans_CreateOrUpdateDeploymentPlan(int? deploymentPlanId, string deploymentPlanName, string a) =>
            new(() => Upsert("DeploymentPlans", "DeploymentPlan_Id", deploymentPlanId, new JObject { ["DeploymentPlan_Name"] = deploymentPlanName, ["Active_Indicator"] = true }));

        /// <summary>Creates (no id) or updates an automatic promotion requirement (RequirementType_Code A) of the environment
        /// in the workflow: the persisted-object XML of the requirement; gives its id.</summary>
        public static StoredProc<int?> Promotions_CreateOrUpdateRequirement(int environmentId, string requirementDescription, int? workflowId, int? applicationId, int? requirementId, string requirementConfiguration, string a) =>
            new(() => Upsert("PromotionRequirements", "Requirement_Id", requirementId, DB.Compact(new
            {
                Environment_Id = environmentId,
                Workflow_Id = workflowId,
                Application_Id = applicationId,
                RequirementType_Code = "A",
                Requirement_Description = requirementDescription,
                Requirement_Configuration = requirementConfiguration,
            })));

        public static StoredProc<Servers[]> Environments_GetServers(YNIndicator includeInactive) =>
            new(() => DB.Rows<Servers>("Servers").Where(s => s.Active_Indicator || includeInactive).ToArray());

        public static StoredProc<int> Environments_UpdateServerStatus(int serverId, string serverStatus) =>
            new(() => Update("Servers", "Server_Id", serverId, new JObject { ["ServerStatus_Code"] = serverStatus }));

        public static StoredProc<int> Environments_CreateOrUpdateServer(int? serverId, string serverName, string serverTypeCode, string agentConfiguration, bool active, int? a, int? b, int? c) =>
            new(() => Upsert("Servers", "Server_Id", serverId, new JObject
            {
                ["Server_Name"] = serverName,
                ["ServerType_Code"] = serverTypeCode,
                ["Agent_Configuration"] = agentConfiguration,
                ["Active_Indicator"] = active,
            }) ?? 0);

        /// <summary>The artifacts of the builds in that status (of the application and release, when given), with their build's
        /// application, release and build numbers.</summary>
        public static StoredProc<Artifacts_Extended[]> Artifacts_GetArtifactsByBuildStatus(int? applicationId, string releaseNumber, string buildStatus) => new(() =>
        {
            var builds = DB.Builds_GetBuilds(applicationId, releaseNumber).Where(b => string.Equals(b.BuildStatus_Name, buildStatus, StringComparison.OrdinalIgnoreCase)).ToList();
            return DB.Rows<Artifacts_Extended>("Artifacts").Select(a => (Artifact: a, Build: builds.FirstOrDefault(b => b.Build_Id == a.Build_Id))).Where(x => x.Build != null).Select(x =>
            {
                x.Artifact.Application_Id = x.Build.Application_Id;
                x.Artifact.Release_Number = x.Build.Release_Number;
                x.Artifact.Build_Number = x.Build.Build_Number;
                return x.Artifact;
            }).ToArray();
        });

        /// <summary>Sets the columns of the row with that id; gives the number of rows changed.</summary>
        private static int Update(string table, string idColumn, int id, JObject columns)
        {
            var row = (JObject)DB.Table(table).FirstOrDefault(r => (int?)r[idColumn] == id);
            row?.Merge(columns);
            return row == null ? 0 : 1;
        }

        /// <summary>Inserts the row (no id) or sets its columns; gives its id, null when no row has the id.</summary>
        private static int? Upsert(string table, string idColumn, int? id, JObject columns) =>
            id == null ? DB.Insert(table, idColumn, columns) : Update(table, idColumn, id.Value, columns) == 1 ? id : null;
    }
}
