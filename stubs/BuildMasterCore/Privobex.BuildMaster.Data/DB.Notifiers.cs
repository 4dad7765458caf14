// Plain stand-in of the host's data layer: the procedures that notifiers and triggers call, on the store's rows
// (tables Workflows, WorkflowSteps, PromotionRequirements, BuildApprovals and Providers besides the common ones).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class ApprovalData
        {
            public BuildPromotionRequirements_Extended[] BuildPromotionRequirements_Extended { get; set; }
            public BuildApprovalsReceived_Extended[] BuildApprovalsReceived_Extended { get; set; }
        }

        public sealed partial class ExecutionLogData
        {
            public BuildExecutions_Extended[] BuildExecutions_Extended { get; set; }
            public BuildExecution_DeploymentPlanActionGroups[] BuildExecution_DeploymentPlanActionGroups { get; set; }
            public BuildExecution_ActionGroupActions[] BuildExecution_ActionGroupActions { get; set; }
            public BuildExecution_ActionGroupActionLogEntries[] BuildExecution_ActionGroupActionLogEntries { get; set; }
        }

        public sealed partial class ServerData
        {
            public Servers[] Servers { get; set; }
        }

        public sealed partial class WorkflowData
        {
            public WorkflowSteps_Extended[] WorkflowSteps_Extended { get; set; }
        }

        public static ApplicationGroups[] ApplicationGroups_GetApplicationGroup(int? applicationGroupId) =>
            ApplicationGroups_GetApplicationGroups().Where(g => g.ApplicationGroup_Id == applicationGroupId).ToArray();


        /// <summary>An older execution (table BuildExecutions, with its application, release and environment names) and its
        /// action groups, actions and log entries (tables of the same names), each row carrying its Execution_Id.</summary>
        public static ExecutionLogData Builds_GetExecutionLog(int executionId)
        {
            var executions = Rows<BuildExecutions_Extended>("BuildExecutions").Where(e => e.Execution_Id == executionId).ToArray();
            foreach (var e in executions)
            {
                e.Application_Name = Applications_GetApplication(e.Application_Id).Applications_Extended.FirstOrDefault()?.Application_Name;
                e.Release_Name = Releases_GetReleaseSlim(e.Application_Id, e.Release_Number)?.Release_Name;
                e.Environment_Name = Rows<Environments_Extended>("Environments").FirstOrDefault(x => x.Environment_Id == e.Environment_Id)?.Environment_Name;
            }
            return new ExecutionLogData
            {
                BuildExecutions_Extended = executions,
                BuildExecution_DeploymentPlanActionGroups = Rows<BuildExecution_DeploymentPlanActionGroups>("BuildExecution_DeploymentPlanActionGroups").Where(g => g.Execution_Id == executionId).ToArray(),
                BuildExecution_ActionGroupActions = Rows<BuildExecution_ActionGroupActions>("BuildExecution_ActionGroupActions").Where(a => a.Execution_Id == executionId).ToArray(),
                BuildExecution_ActionGroupActionLogEntries = Rows<BuildExecution_ActionGroupActionLogEntries>("BuildExecution_ActionGroupActionLogEntries").Where(l => l.Execution_Id == executionId).ToArray(),
            };
        }

        public static ServerData Environments_GetServer(int serverId) => new ServerData { Servers = Rows<Servers>("Servers").Where(s => s.Server_Id == serverId).ToArray() };

        /// <summary>The workflow's environments in step order, each with the one after it.</summary>
        public static WorkflowSteps_Extended[] Workflows_GetWorkflowSteps(int? workflowId)
        {
            var steps = Rows<WorkflowSteps_Extended>("WorkflowSteps").Where(s => s.Workflow_Id == workflowId).OrderBy(s => s.Step_Sequence).ToArray();
            for (int i = 0; i < steps.Length; i++)
                steps[i].Next_Environment_Id = i + 1 < steps.Length ? steps[i + 1].Environment_Id : null;
            return steps;
        }

        /// <summary>The build with its names and where it stands in its release's workflow.</summary>
        public static Builds_Extended WithWorkflow(Builds_Extended build)
        {
            var release = Rows<Releases>("Releases").FirstOrDefault(r => r.Release_Id == build.Release_Id);
            var steps = Workflows_GetWorkflowSteps(release?.Workflow_Id);
            var current = Builds_GetPromotions(build.Build_Id).LastOrDefault(p => p.Environment_Id != null && Eq(p.PromotionStatus_Name, Domains.PromotionStatus.Completed));
            var environments = Rows<Environments_Extended>("Environments");
            build.Application_Name = Applications_GetApplication(build.Application_Id).Applications_Extended.FirstOrDefault()?.Application_Name;
            build.Release_Name = release?.Release_Name;
            build.Release_Notes_Text = release?.Release_Notes_Text;
            build.Workflow_Name = Rows<Workflows>("Workflows").FirstOrDefault(w => w.Workflow_Id == release?.Workflow_Id)?.Workflow_Name;
            build.Current_Environment_Id = current?.Environment_Id;
            build.Next_Environment_Id = current == null ? steps.FirstOrDefault()?.Environment_Id : steps.FirstOrDefault(s => s.Environment_Id == current.Environment_Id)?.Next_Environment_Id;
            build.Next_Environment_Name = environments.FirstOrDefault(e => e.Environment_Id == build.Next_Environment_Id)?.Environment_Name;
            build.Final_Environment_Id = steps.LastOrDefault()?.Environment_Id;
            build.Current_PromotedBy_Name = current?.PromotedBy_User_Name;
            build.Current_Promoted_Date = current?.Promoted_Date;
            build.Current_Promotion_Comments_Text = current?.Comments_Text;
            build.Current_ExecutionStart_Date = current?.ExecutionStart_Date;
            return build;
        }

        /// <summary>Records a completed promotion of the build to the environment.</summary>
        public static int Builds_PromoteBuild(int? applicationId, string releaseNumber, string buildNumber, DateTime promotionDate, int? environmentId)
        {
            var build = Builds_GetBuild(applicationId, releaseNumber, buildNumber) ?? throw new ArgumentException($"No build {buildNumber} of release {releaseNumber}.");
            Table("BuildPromotions").Add(JObject.FromObject(new
            {
                build.Build_Id,
                Environment_Id = environmentId,
                PipelineStage_Name = Rows<Environments_Extended>("Environments").FirstOrDefault(e => e.Environment_Id == environmentId)?.Environment_Name,
                PromotionStatus_Name = Domains.PromotionStatus.Completed,
                Promoted_Date = promotionDate,
            }));
            return 1;
        }

        /// <summary>Approvals (all matching the given values) and the approval requirements of the environment.</summary>
        public static ApprovalData Promotions_GetApprovalsReceived(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, int? approvalId) => new ApprovalData
        {
            BuildApprovalsReceived_Extended = Rows<BuildApprovalsReceived_Extended>("BuildApprovals")
                .Where(a => (approvalId == null || a.Approval_Id == approvalId) && (applicationId == null || a.Application_Id == applicationId)
                    && (releaseNumber == null || Eq(a.Release_Number, releaseNumber)) && (buildNumber == null || Eq(a.Build_Number, buildNumber))
                    && (environmentId == null || a.Environment_Id == environmentId))
                .ToArray(),
            BuildPromotionRequirements_Extended = Rows<BuildPromotionRequirements_Extended>("PromotionRequirements")
                .Where(r => (r.Application_Id == null || applicationId == null || r.Application_Id == applicationId) && (environmentId == null || r.Environment_Id == environmentId))
                .ToArray()
        };

        /// <summary>The value of each variable in scope: rows whose scope columns are empty or equal, the most specific one per name.</summary>
        public static VariableValues[] Variables_GetVariableValues(int? environmentId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, string releaseNumber, string buildNumber, int? executionId)
        {
            var build = Builds_GetBuild(applicationId, releaseNumber, buildNumber);
            var scope = new Dictionary<string, int?>
            {
                ["Environment_Id"] = environmentId, ["Server_Id"] = serverId, ["ApplicationGroup_Id"] = applicationGroupId, ["Application_Id"] = applicationId,
                ["Deployable_Id"] = deployableId, ["Release_Id"] = Releases_GetReleaseSlim(applicationId, releaseNumber)?.Release_Id, ["Build_Id"] = build?.Build_Id, ["Execution_Id"] = executionId,
            };
            return Table("Variables").OfType<JObject>()
                .Where(v => scope.All(s => (int?)v[s.Key] == null || (int?)v[s.Key] == s.Value))
                .OrderByDescending(v => scope.Keys.Count(k => (int?)v[k] != null))
                .GroupBy(v => (string)v["Variable_Name"], StringComparer.OrdinalIgnoreCase)
                .Select(g => new VariableValues { Variable_Name = g.Key, Value_Text = (string)g.First()["Variable_Value"] })
                .ToArray();
        }
    }
}
