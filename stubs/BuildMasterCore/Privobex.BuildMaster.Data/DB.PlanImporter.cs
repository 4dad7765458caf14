// Plain stand-in of the host's data layer: a legacy deployment plan with its action groups (table DeploymentPlanActionGroups)
// and their actions (the plan's DeploymentPlanActions rows, each in the group of its ActionGroup_Id), with the names of their
// servers, deployables and referenced applications.
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class DeploymentPlanData
        {
            public DeploymentPlanActionGroups_Extended[] DeploymentPlanActionGroups_Extended { get; set; }
            public ActionGroupActions_Extended[] ActionGroupActions_Extended { get; set; }
        }

        public static DeploymentPlanData Plans_GetDeploymentPlan(int deploymentPlanId)
        {
            var plan = Plans_GetDeploymentPlan(deploymentPlanId, null);
            var servers = Servers_GetServers();
            plan.DeploymentPlanActionGroups_Extended = Rows<DeploymentPlanActionGroups_Extended>("DeploymentPlanActionGroups").Where(g => g.DeploymentPlan_Id == deploymentPlanId).ToArray();
            foreach (var g in plan.DeploymentPlanActionGroups_Extended)
            {
                (g.Server_Name, g.ServerType_Code) = servers.Where(s => s.Server_Id == g.Server_Id).Select(s => (s.Server_Name, s.ServerType_Code)).FirstOrDefault();
                g.Deployable_Name = Rows<Deployables>("Deployables").FirstOrDefault(d => d.Deployable_Id == g.Deployable_Id)?.Deployable_Name;
                g.Referenced_Application_Name = ApplicationName(g.Referenced_Application_Id);
            }
            plan.ActionGroupActions_Extended = Rows<ActionGroupActions_Extended>("DeploymentPlanActions").Where(a => a.DeploymentPlan_Id == deploymentPlanId).ToArray();
            foreach (var a in plan.ActionGroupActions_Extended)
                (a.Server_Name, a.ServerType_Code) = servers.Where(s => s.Server_Id == a.Server_Id).Select(s => (s.Server_Name, s.ServerType_Code)).FirstOrDefault();
            return plan;
        }

        public static ServerData Servers_GetServer(int? serverId) => Environments_GetServer(serverId.GetValueOrDefault());
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>An action group of a plan: its place, condition (persisted predicate XML), server or server group,
    /// deployable, and whether it is active, runs in parallel or once per deployable of the release.</summary>
    public partial class DeploymentPlanActionGroups_Extended
    {
        public int DeploymentPlan_Id { get; set; }
        public int ActionGroup_Id { get; set; }
        public int DeploymentPlanActionGroup_Sequence { get; set; }
        public string ActionGroup_Name { get; set; }
        public string ActionGroup_Description { get; set; }
        public string Predicate_Configuration { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string ServerType_Code { get; set; }
        public string Server_Variable_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int? Referenced_Application_Id { get; set; }
        public string Referenced_Application_Name { get; set; }
        public bool Iterate_Deployables_Indicator { get; set; }
        public bool Parallel_Indicator { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }

    /// <summary>An action of a plan's action group, with the server it runs on when not the group's.</summary>
    public partial class ActionGroupActions_Extended : DeploymentPlanActions
    {
        public int ActionGroup_Id { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string ServerType_Code { get; set; }
        public string Server_Variable_Name { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }
}
