// Plain stand-in of the host server (Privobex.BuildMaster): application ids, server settings and the release and build
// API that operations call, on the store's rows.
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster
{
    /// <summary>An application's id (0: none) and, where known, its name.</summary>
    public readonly partial struct ApplicationId
    {
        public ApplicationId(int id, string name = null)
        {
            this.Id = id;
            this.Name = name;
        }

        public ApplicationId(string name) : this(ApplicationCache.GetApplication(name)?.Application_Id ?? 0, name) { }

        public int Id { get; }
        public string Name { get; }

        public static explicit operator ApplicationId(int id) => new(id);
        public static explicit operator ApplicationId(int? id) => new(id ?? 0);
    }

    /// <summary>Server settings, kept as Key_Name/Value_Text rows of the store's Configuration table.</summary>
    public static partial class BuildMasterConfig
    {
        public static partial class Service
        {
            public static bool RestartRequested { get => Get("Service.RestartRequested"); set => Set("Service.RestartRequested", value); }
        }

        public static partial class Web
        {
            public static bool RestartRequested { get => Get("Web.RestartRequested"); set => Set("Web.RestartRequested", value); }
        }

        private static JToken Row(string key) => DB.Table("Configuration").FirstOrDefault(r => (string)r["Key_Name"] == key);
        private static bool Get(string key) => bool.TryParse((string)Row(key)?["Value_Text"], out bool b) && b;

        private static void Set(string key, bool value)
        {
            var row = Row(key);
            if (row == null)
                DB.Table("Configuration").Add(row = new JObject { ["Key_Name"] = key });
            row["Value_Text"] = value.ToString();
        }
    }

    /// <summary>A deployable of a new release; a referenced one comes from another application's release.</summary>
    public sealed partial class ReleaseDeployable
    {
        public ReleaseDeployable(int deployableId, int? referencedApplicationId, string referencedReleaseNumber)
        {
            this.Deployable_Id = deployableId;
            this.Referenced_Application_Id = referencedApplicationId;
            this.Referenced_Release_Number = referencedReleaseNumber;
        }

        public int Deployable_Id { get; }
        public int? Referenced_Application_Id { get; }
        public string Referenced_Release_Number { get; }
    }

    public static partial class API
    {
        public static partial class Releases
        {
            /// <summary>Adds an active release (the next number in the application's scheme when none is given) with the
            /// deployables and the template's variables; gives its number.</summary>
            public static string CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName, IEnumerable<ReleaseDeployable> deployables, ReleaseTemplate releaseTemplate)
            {
                var releases = DB.Releases_GetReleases(applicationId, null);
                if (string.IsNullOrEmpty(releaseNumber))
                    releaseNumber = GetNextReleaseNumber(releases.OrderByDescending(r => r.Release_Sequence).FirstOrDefault()?.Release_Number, ApplicationCache.GetApplication(applicationId)?.ReleaseNumber_Scheme_Name);
                if (releases.Any(r => string.Equals(r.Release_Number, releaseNumber, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"Release {releaseNumber} already exists.");

                int releaseId = DB.Insert("Releases", "Release_Id", DB.Compact(new
                {
                    Application_Id = applicationId,
                    Release_Number = releaseNumber,
                    Release_Name = releaseName,
                    Release_Sequence = DB.NumericReleaseNumber(releaseNumber),
                    ReleaseStatus_Name = Data.Domains.ReleaseStatus.Active,
                    Pipeline_Name = pipelineName,
                }));
                foreach (var d in deployables ?? Enumerable.Empty<ReleaseDeployable>())
                {
                    DB.Table("ReleaseDeployables").Add(DB.Compact(new
                    {
                        Release_Id = releaseId,
                        d.Deployable_Id,
                        InclusionType_Code = d.Referenced_Application_Id == null ? Data.Domains.DeployableInclusionTypes.Included : Data.Domains.DeployableInclusionTypes.Referenced,
                        d.Referenced_Application_Id,
                        d.Referenced_Release_Number,
                    }));
                }
                foreach (var v in releaseTemplate?.Variables ?? new Dictionary<string, string>())
                    new DB.Context().Variables_CreateOrUpdateReleaseVariable(releaseId, v.Key, Data.Domains.VariableValueType.Scalar, Encoding.UTF8.GetBytes(v.Value), false, false);
                return releaseNumber;
            }
        }

        public static partial class Builds
        {
            /// <summary>Calls back once the execution has completed: at once when it has (executions of this host complete as
            /// they are created), never for one that is still running in the store.</summary>
            public static void RegisterExecutionCompletedCallback(int executionId, Action<int> callback)
            {
                var code = DB.Table("Executions").FirstOrDefault(e => (int?)e["Execution_Id"] == executionId)?["ExecutionStatus_Code"];
                if (new[] { Data.Domains.ExecutionStatus.Normal, Data.Domains.ExecutionStatus.Warning, Data.Domains.ExecutionStatus.Error }.Contains((string)code))
                    callback(executionId);
            }
        }
    }
}

namespace Privobex.BuildMaster.Applications
{
    public enum ReleaseUsageSettings { Unused, Optional }

    /// <summary>An application's settings.</summary>
    public sealed partial class ApplicationConfiguration
    {
        public ReleaseUsageSettings ReleaseUsage { get; private set; }

        public static ApplicationConfiguration TryCreate(Applications_Extended application) => new()
        {
            ReleaseUsage = Enum.TryParse(application.ReleaseUsage_Name, true, out ReleaseUsageSettings usage) ? usage : ReleaseUsageSettings.Unused,
        };
    }

    /// <summary>A release template: a ReleaseTemplate raft item whose content is {"Variables": {name: value}}.</summary>
    public sealed partial class ReleaseTemplate
    {
        public IReadOnlyDictionary<string, string> Variables { get; private set; }

        public static ReleaseTemplateLoadResult LoadFromRaft(ApplicationId applicationId, string name)
        {
            var item = Rafts.RaftStore.Find(Privobex.Extensibility.RaftRepositories.RaftItemType.ReleaseTemplate, applicationId.Id, name);
            if (item == null)
                return new ReleaseTemplateLoadResult { Error = $"Release template \"{name}\" was not found." };
            try
            {
                var variables = (JObject.Parse(item.Content)["Variables"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value) ?? new Dictionary<string, string>();
                return new ReleaseTemplateLoadResult { Valid = true, ReleaseTemplate = new ReleaseTemplate { Variables = variables } };
            }
            catch (Exception ex)
            {
                return new ReleaseTemplateLoadResult { Error = $"Release template \"{name}\" is invalid: {ex.Message}" };
            }
        }
    }

    public sealed partial class ReleaseTemplateLoadResult
    {
        public bool Valid { get; set; }
        public string Error { get; set; }
        public ReleaseTemplate ReleaseTemplate { get; set; }
    }
}
