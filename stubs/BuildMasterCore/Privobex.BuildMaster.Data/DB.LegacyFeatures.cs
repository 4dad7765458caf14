// Plain stand-in of the host's data layer: the procedures of the legacy feature detection, on the store's rows (tables
// DeploymentPlans, ApplicationDeploymentPlans, Servers, BuildSchedules, Providers, ExtensionConfigurations,
// VariableDeclarations, Variables, ExecutionVariables, Scripts, Pipelines, Applications, Releases, ChangeControls).
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class DeploymentPlanData
        {
            public ApplicationDeploymentPlans[] ApplicationDeploymentPlans { get; set; }
        }

        private static string ApplicationName(int? applicationId) => Rows<Tables.Applications>("Applications").FirstOrDefault(a => a.Application_Id == applicationId)?.Application_Name;

        public sealed partial class Context
        {
            /// <summary>The plans, and their links to applications.</summary>
            public Task<DeploymentPlanData> Plans_GetDeploymentPlansAsync(YNIndicator includeInactive)
            {
                var plans = DB.Plans_GetDeploymentPlans(includeInactive);
                plans.ApplicationDeploymentPlans = Rows<ApplicationDeploymentPlans>("ApplicationDeploymentPlans")
                    .Where(l => plans.DeploymentPlans.Any(p => p.DeploymentPlan_Id == l.DeploymentPlan_Id))
                    .Select(l => { l.Application_Name = ApplicationName(l.Application_Id); return l; })
                    .ToArray();
                return Task.FromResult(plans);
            }

            public Task<Servers_Extended[]> Servers_GetServersAsync(YNIndicator includeInactive) => DB.Servers_GetServersAsync((bool)includeInactive);

            public Task<BuildSchedules_Extended[]> BuildSchedules_GetBuildSchedulesAsync() =>
                Task.FromResult(Rows<BuildSchedules_Extended>("BuildSchedules").Select(s => { s.Application_Name = ApplicationName(s.Application_Id); return s; }).ToArray());

            public Task<Providers[]> Providers_GetProvidersAsync() => Task.FromResult(Rows<Providers>("Providers").ToArray());

            public Task<ExtensionConfigurations[]> ExtensionConfiguration_GetConfigurationsAsync() => Task.FromResult(Rows<ExtensionConfigurations>("ExtensionConfigurations").ToArray());

            public Task<VariableDeclarations[]> Variables_GetVariableDeclarationsAsync() => Task.FromResult(Rows<VariableDeclarations>("VariableDeclarations").ToArray());

            /// <summary>Every variable (and every execution's), with its scope: the most specific column it has.</summary>
            public Task<VariableDefinitions[]> Variables_GetAllVariableDefinitionsAsync(YNIndicator a) => Task.FromResult(
                Rows<VariableDefinitions>("Variables").Concat(Rows<VariableDefinitions>("ExecutionVariables")).Select(v =>
                {
                    v.Scope_Code = v.Execution_Id != null ? Domains.VariableScope.Execution : v.Build_Id != null ? Domains.VariableScope.Build : v.Release_Id != null ? Domains.VariableScope.Release
                        : v.Deployable_Id != null ? Domains.VariableScope.Deployable : v.Server_Id != null ? Domains.VariableScope.Server : v.Environment_Id != null ? Domains.VariableScope.Environment
                        : v.Application_Id != null ? Domains.VariableScope.Application : v.ApplicationGroup_Id != null ? Domains.VariableScope.ApplicationGroup : Domains.VariableScope.Global;
                    v.Application_Name = ApplicationName(v.Application_Id);
                    return v;
                }).ToArray());

            /// <summary>The scripts of a type (all when null), the inactive ones too with includeInactive.</summary>
            public Task<Scripts[]> Scripts_GetScriptsAsync(string scriptTypeCode, YNIndicator includeInactive) =>
                Task.FromResult(Rows<Scripts>("Scripts").Where(s => (scriptTypeCode == null || Eq(s.ScriptType_Code, scriptTypeCode)) && (s.Active_Indicator || includeInactive)).ToArray());

            public Task<Tables.Pipelines[]> Pipelines_GetPipelinesAsync() => Task.FromResult(Rows<Tables.Pipelines>("Pipelines").ToArray());

            public Task<Applications_Extended[]> Applications_GetApplicationsAsync(int? applicationGroupId, YNIndicator includeInactive) => Task.FromResult(DB.Applications_GetApplications(applicationGroupId, includeInactive));

            /// <summary>Every change control, with its application's name (applicationDisplay) and its release's name.</summary>
            public Task<Outputs.ChangeControls_GetChangeControls> ChangeControls_GetChangeControlsAsync(YNIndicator applicationDisplay) => Task.FromResult(new Outputs.ChangeControls_GetChangeControls
            {
                ChangeControls_Extended = Rows<ChangeControls_Extended>("ChangeControls").Select(c =>
                {
                    if (applicationDisplay)
                        c.Application_Name = ApplicationName(c.Application_Id);
                    c.Release_Name = Releases_GetReleaseSlim(c.Application_Id, c.Release_Number)?.Release_Name;
                    return c;
                }).ToArray()
            });
        }
    }
}
