// Plain stand-in of the host's data layer: the older calls (StoredProcs.X(...).Execute() / .ExecuteDataSet() ...) that
// notifiers and triggers make; each runs the procedure of the same name on the store.
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class StoredProcs
    {
        public static StoredProc<DB.ApplicationData> Applications_GetApplication(int? applicationId) => new(() => DB.Applications_GetApplication(applicationId));
        public static StoredProc<Applications_Extended[]> Applications_GetApplications(int? applicationGroupId, YNIndicator? includeInactive) => new(() => DB.Applications_GetApplications(applicationGroupId, includeInactive));
        public static StoredProc<ApplicationGroups[]> ApplicationGroups_GetApplicationGroup(int? applicationGroupId) => new(() => DB.ApplicationGroups_GetApplicationGroup(applicationGroupId));
        public static StoredProc<ApplicationGroups[]> ApplicationGroups_GetApplicationGroups() => new(DB.ApplicationGroups_GetApplicationGroups);
        public static StoredProc<DB.EnvironmentData> Environments_GetEnvironment(int? environmentId) => new(() => DB.Environments_GetEnvironment(environmentId));
        public static StoredProc<Environments_Extended[]> Environments_GetEnvironments(YNIndicator? includeInactive) => new(() => DB.Environments_GetEnvironments().Where(e => e.Active_Indicator || includeInactive != false).ToArray());
        public static StoredProc<Tables.Providers[]> Providers_GetProvider(int? providerId) => new(() => DB.Providers_GetProvider(providerId) is { } p ? new[] { p } : new Tables.Providers[0]);

        public static StoredProc<DB.ExecutionLogData> Builds_GetExecutionLog(int executionId, int? a, int? b, int? c) => new(() => DB.Builds_GetExecutionLog(executionId));
        public static StoredProc<DB.ServerData> Environments_GetServer(int serverId, int a) => new(() => DB.Environments_GetServer(serverId));

        /// <summary>The build (none or one) with where it stands in its release's workflow.</summary>
        public static StoredProc<Builds_Extended[]> Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) =>
            new(() => DB.Builds_GetBuilds(applicationId, releaseNumber).Where(b => string.Equals(b.Build_Number, buildNumber, StringComparison.OrdinalIgnoreCase)).Select(DB.WithWorkflow).ToArray());

        public static StoredProc<Builds_Extended[]> Builds_GetBuilds(int? applicationId, string releaseNumber, string buildStatus, int? top = null) =>
            new(() => DB.Builds_GetBuilds(applicationId, releaseNumber).Where(b => buildStatus == null || string.Equals(b.BuildStatus_Name, buildStatus, StringComparison.OrdinalIgnoreCase)).Take(top ?? int.MaxValue).ToArray());

        public static StoredProc<int> Builds_PromoteBuild(int? applicationId, string releaseNumber, string buildNumber, string comments, DateTime promotionDate, string a, string b, int? environmentId, string c, string d) =>
            new(() => DB.Builds_PromoteBuild(applicationId, releaseNumber, buildNumber, promotionDate, environmentId));

        public static StoredProc<DB.ApprovalData> Promotions_GetApprovalsReceived(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, int? approvalId) =>
            new(() => DB.Promotions_GetApprovalsReceived(applicationId, releaseNumber, buildNumber, environmentId, approvalId));

        /// <summary>The release with the last environment of its workflow.</summary>
        public static StoredProc<DB.ReleaseData> Releases_GetRelease(int? applicationId, string releaseNumber) => new(() =>
        {
            var data = DB.Releases_GetRelease(applicationId, releaseNumber);
            foreach (var r in data.Releases_Extended)
            {
                var final = DB.Workflows_GetWorkflowSteps(r.Workflow_Id).LastOrDefault()?.Environment_Id;
                r.Final_Environment_Name = DB.Environments_GetEnvironments().FirstOrDefault(e => e.Environment_Id == final)?.Environment_Name;
            }
            return data;
        });

        public static StoredProc<DB.WorkflowData> Workflows_GetWorkflowStep(int? workflowId, int? environmentId) =>
            new(() => new DB.WorkflowData { WorkflowSteps_Extended = DB.Workflows_GetWorkflowSteps(workflowId).Where(s => s.Environment_Id == environmentId).ToArray() });

        public static StoredProc<VariableValues[]> Variables_GetVariableValues(int? environmentId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId, string releaseNumber, string buildNumber, int? executionId) =>
            new(() => DB.Variables_GetVariableValues(environmentId, serverId, applicationGroupId, applicationId, deployableId, releaseNumber, buildNumber, executionId));
    }
}
