// Plain stand-in of the host's data layer: the procedures webhooks call, on the store's rows.
using System.Text;
using Newtonsoft.Json.Linq;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class Context
        {
            public Task Webhooks_SetLastRunDateAsync(int webhookId, DateTime lastRunDate)
            {
                var row = Table("Webhooks").FirstOrDefault(w => (int?)w["Webhook_Id"] == webhookId) ?? throw new ArgumentException("No such webhook: " + webhookId);
                row["LastRun_Date"] = lastRunDate;
                return Task.CompletedTask;
            }

            /// <summary>Starts a build trigger execution: a new build of the application's newest active release, whose
            /// execution runs the plan; gives the execution's id.</summary>
            public Task<int?> Executions_CreateBuildTriggerExecutionAsync(string planName, int? applicationId, int? repositoryMonitorId, int? webhookId, bool highAvailabilityMode)
            {
                var release = Releases_GetReleases(applicationId, Domains.ReleaseStatus.Active).OrderByDescending(r => r.Release_Sequence).FirstOrDefault()
                    ?? throw new InvalidOperationException($"Application {applicationId} has no active release to build.");
                var builds = Table("Builds").Where(b => (int?)b["Release_Id"] == release.Release_Id).ToList();
                int buildId = Insert("Builds", "Build_Id", new
                {
                    Application_Id = release.Application_Id,
                    Release_Id = release.Release_Id,
                    Build_Number = (builds.Select(b => int.TryParse((string)b["Build_Number"], out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(),
                    Build_Sequence = builds.Select(b => (int?)b["Build_Sequence"] ?? 0).DefaultIfEmpty(0).Max() + 1,
                    BuildStatus_Name = Domains.BuildStatus.Active,
                });
                return Task.FromResult<int?>(Insert("Executions", "Execution_Id", Compact(new
                {
                    Application_Id = applicationId,
                    Build_Id = buildId,
                    Plan_Name = planName,
                    RepositoryMonitor_Id = repositoryMonitorId,
                    Webhook_Id = webhookId,
                })));
            }

            /// <summary>A variable of the execution (type "S" scalar, "M" map ...).</summary>
            public Task Variables_CreateDeploymentVariableAsync(int executionId, string name, string type, byte[] value, bool sensitive = false, bool evaluate = false)
            {
                Table("ExecutionVariables").Add(JObject.FromObject(new { Execution_Id = executionId, Variable_Name = name, Variable_Value = Encoding.UTF8.GetString(value), ValueType_Code = type }));
                return Task.CompletedTask;
            }
        }
    }
}
