// Plain stand-in of the host's data layer: the stored procedures that legacy actions call, on the store's rows.
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static ApplicationGroups ApplicationGroups_GetApplicationGroup(int applicationGroupId) => ApplicationGroups_GetApplicationGroups().FirstOrDefault(g => g.ApplicationGroup_Id == applicationGroupId);
        public static Applications_Extended[] Applications_GetDependentApplications(int? applicationId) => Applications_GetDependentApplications(applicationId ?? 0);
        public static Deployables[] Applications_GetDeployables(int? applicationId) => new Context().Applications_GetDeployables(applicationId);
        public static ImportedDeployables[] Applications_GetImportedDeployables(int applicationId) => new Context().Applications_GetImportedDeployables(applicationId);
        public static Releases_Extended[] Releases_GetReleasesSlim(int? applicationId, string releaseStatus, int? a) => Releases_GetReleasesSlim(applicationId, releaseStatus);
        /// <summary>The application's own pipelines and the global ones.</summary>
        public static Tables.Pipelines[] Pipelines_GetPipelines(int applicationId) => Rows<Tables.Pipelines>("Pipelines").Where(p => p.Application_Id == null || p.Application_Id == applicationId).ToArray();

        /// <summary>The execution with the columns of its build, release, application, environment and promotion; null stays null.</summary>
        private static BuildExecutions_Extended WithBuild(BuildExecutions_Extended execution)
        {
            var build = execution == null ? null : WithNames(Builds_GetBuilds().Where(b => b.Build_Id == execution.Build_Id)).FirstOrDefault();
            if (build == null)
                return execution;
            execution.Application_Id = build.Application_Id;
            execution.Application_Name = build.Application_Name;
            execution.Release_Id = build.Release_Id;
            execution.Release_Number = build.Release_Number;
            execution.Build_Number = build.Build_Number;
            execution.BuildStatus_Name = build.BuildStatus_Name;
            execution.ReleaseStatus_Name = Releases_GetReleaseSlimById(build.Release_Id)?.ReleaseStatus_Name;
            execution.PromotionStatus_Name = Builds_GetPromotions(build.Build_Id).LastOrDefault(p => Eq(p.PipelineStage_Name, execution.PipelineStage_Name))?.PromotionStatus_Name;
            execution.Environment_Name = Environments_GetEnvironment(execution.Environment_Id).Environments_Extended.FirstOrDefault()?.Environment_Name;
            return execution;
        }

        // Release notes
        /// <summary>Adds a note (by the signed-in user) to the release, and to the build when given.</summary>
        public static void Releases_CreateOrUpdateReleaseNote(int releaseId, string notesText, int? buildId)
        {
            int sequence = Rows<ReleaseNotes_Extended>("ReleaseNotes").Where(n => n.Release_Id == releaseId).Select(n => n.ReleaseNote_Sequence).DefaultIfEmpty(0).Max() + 1;
            Table("ReleaseNotes").Add(Compact(new ReleaseNotes_Extended
            {
                Release_Id = releaseId,
                Build_Id = buildId,
                ReleaseNote_Sequence = sequence,
                Notes_Text = notesText,
                CreatedBy_User_Name = WebUserContext.UserName,
                ModifiedBy_User_Name = WebUserContext.UserName,
                ModifiedOn_Date = DateTime.UtcNow,
            }));
        }

        public static List<ReleaseNotes_Extended> Releases_GetReleaseNotes(int releaseId, int? buildId) =>
            Rows<ReleaseNotes_Extended>("ReleaseNotes").Where(n => n.Release_Id == releaseId && (buildId == null || n.Build_Id == buildId)).OrderBy(n => n.ReleaseNote_Sequence).ToList();

        // Deployment plans
        public sealed partial class DeploymentPlanData
        {
            public DeploymentPlans[] DeploymentPlans { get; set; }
            public DeploymentPlanActions[] DeploymentPlanActions { get; set; }
        }

        public static DeploymentPlanData Plans_GetDeploymentPlan(int deploymentPlanId, int? a) => new DeploymentPlanData
        {
            DeploymentPlans = Rows<DeploymentPlans>("DeploymentPlans").Where(p => p.DeploymentPlan_Id == deploymentPlanId).ToArray(),
            DeploymentPlanActions = Rows<DeploymentPlanActions>("DeploymentPlanActions").Where(p => p.DeploymentPlan_Id == deploymentPlanId).OrderBy(p => p.Action_Sequence).ToArray()
        };

        public static DeploymentPlanData Plans_GetDeploymentPlans(YNIndicator includeInactive) => new DeploymentPlanData
        {
            DeploymentPlans = Rows<DeploymentPlans>("DeploymentPlans").Where(p => p.Active_Indicator || includeInactive).ToArray()
        };

        // Manual actions
        /// <summary>Adds the task to the execution (a new sequence) or, with a sequence, changes it; gives its sequence.</summary>
        public static int? Executions_CreateOrUpdateManualAction(int? executionId, int? actionSequence, string principalName, string taskName, string taskDescription, string a)
        {
            var rows = Table("ManualActions");
            var row = rows.OfType<JObject>().FirstOrDefault(r => (int?)r["Execution_Id"] == executionId && (int?)r["Action_Sequence"] == actionSequence);
            if (row == null)
            {
                actionSequence = rows.Where(r => (int?)r["Execution_Id"] == executionId).Select(r => (int)r["Action_Sequence"]).DefaultIfEmpty(0).Max() + 1;
                rows.Add(row = new JObject { ["Execution_Id"] = executionId, ["Action_Sequence"] = actionSequence });
            }
            row["Principal_Name"] = principalName;
            row["Task_Name"] = taskName;
            row["Task_Description"] = taskDescription;
            return actionSequence;
        }

        /// <summary>The user who marked the task performed; null while it is not.</summary>
        public static string Executions_IsManualActionComplete(int? executionId, int actionSequence, string a) =>
            Rows<ManualActions>("ManualActions").FirstOrDefault(r => r.Execution_Id == executionId && r.Action_Sequence == actionSequence)?.Completed_User_Name;

        // Variables
        /// <summary>The variables of the release (not of one of its builds).</summary>
        public static Variables_Extended[] Variables_GetReleaseVariables(int releaseId) =>
            Table("Variables").Where(r => (int?)r["Release_Id"] == releaseId && (int?)r["Build_Id"] == null).Select(r => r.ToObject<Variables_Extended>()).ToArray();

        public static void Variables_CreateOrUpdateReleaseVariable(int releaseId, string name, string type, byte[] value, bool sensitive, bool evaluateVariables) =>
            new Context().Variables_CreateOrUpdateReleaseVariable(releaseId, name, type, value, sensitive, evaluateVariables);

        public static void Variables_CreateOrUpdatePackageVariable(int buildId, string name, string type, byte[] value, bool sensitive, bool evaluateVariables) =>
            new Context().Variables_CreateOrUpdateBuildVariable(buildId, name, type, value, sensitive, evaluateVariables);

        /// <summary>The variables (and the execution's) whose every scope column is empty or equal to the one given, with
        /// their scope and the numbers of their release and build.</summary>
        public static VariableDefinitions[] Variables_GetVariableDefinitions(int? environmentId, int? serverId, int? serverRoleId, int? applicationGroupId, int? applicationId, int? deployableId, int? releaseId, int? buildId, int? executionId)
        {
            static bool fits(int? column, int? value) => column == null || column == value;
            return Rows<VariableDefinitions>("Variables").Concat(Rows<VariableDefinitions>("ExecutionVariables"))
                .Where(v => fits(v.Environment_Id, environmentId) && fits(v.Server_Id, serverId) && fits(v.ServerRole_Id, serverRoleId) && fits(v.ApplicationGroup_Id, applicationGroupId)
                    && fits(v.Application_Id, applicationId) && fits(v.Deployable_Id, deployableId) && fits(v.Release_Id, releaseId) && fits(v.Build_Id, buildId) && fits(v.Execution_Id, executionId))
                .Select(v =>
                {
                    v.Scope_Code = v.Execution_Id != null ? Domains.VariableScope.Execution : v.Build_Id != null ? Domains.VariableScope.Build : v.Release_Id != null ? Domains.VariableScope.Release
                        : v.Server_Id != null ? Domains.VariableScope.Server : v.Environment_Id != null ? Domains.VariableScope.Environment : v.Application_Id != null ? Domains.VariableScope.Application
                        : Domains.VariableScope.System;
                    v.Release_Number = Releases_GetReleaseSlimById(v.Release_Id)?.Release_Number;
                    v.Build_Number = Builds_GetBuildById(v.Build_Id)?.Build_Number;
                    return v;
                })
                .ToArray();
        }

        /// <summary>Sets the variable of exactly that scope (the release and build by number); an execution's variable is a row
        /// of ExecutionVariables.</summary>
        public static void Variables_CreateOrUpdateVariableDefinition(string name, int? environmentId, int? serverId, int? serverRoleId, int? applicationGroupId, int? applicationId,
            int? deployableId, string releaseNumber, string buildNumber, int? a, int? executionId, string value, YNIndicator promotable)
        {
            if (executionId != null)
            {
                var rows = Table("ExecutionVariables");
                var row = rows.OfType<JObject>().FirstOrDefault(r => (int?)r["Execution_Id"] == executionId && Eq((string)r["Variable_Name"], name));
                if (row == null)
                    rows.Add(row = new JObject { ["Execution_Id"] = executionId, ["Variable_Name"] = name });
                row["Variable_Value"] = value;
                return;
            }
            SetVariable(name, Domains.VariableValueType.Scalar, Encoding.UTF8.GetBytes(value ?? string.Empty), new Dictionary<string, int?>
            {
                ["Environment_Id"] = environmentId,
                ["Server_Id"] = serverId,
                ["ServerRole_Id"] = serverRoleId,
                ["ApplicationGroup_Id"] = applicationGroupId,
                ["Application_Id"] = applicationId,
                ["Deployable_Id"] = deployableId,
                ["Release_Id"] = releaseNumber == null ? null : Releases_GetReleaseSlim(applicationId, releaseNumber)?.Release_Id,
                ["Build_Id"] = buildNumber == null ? null : Builds_GetBuild(applicationId, releaseNumber, buildNumber)?.Build_Id,
            });
        }

        public sealed partial class Context
        {
            public Applications_Extended[] Applications_GetApplications(int? applicationGroupId = null, YNIndicator? includeInactive = null) => DB.Applications_GetApplications(applicationGroupId, includeInactive);
            public Releases_Extended[] Releases_GetReleases(int? applicationId = null, string releaseStatus = null, int? a = null, int? b = null, int? c = null) => DB.Releases_GetReleases(applicationId, releaseStatus, a, b, c);
            public List<Issues_Extended> Issues_GetIssues(int? applicationId, string releaseNumber, YNIndicator? closedInd = null) => DB.Issues_GetIssues(applicationId, releaseNumber, closedInd);
        }
    }
}
