// Plain stand-in of the host's data layer: the stored procedures read and write an in-memory store of rows,
// loaded from a JSON data file (table name -> array of rows) and saved back after the run.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>
        /// Every Context and every static procedure reads and writes this one static object in
        /// memory, where a real data layer works on its database; changes reach a file only when
        /// Save is called.
        /// </summary>
        private static JObject store = new JObject();

        public static void Load(string path) => store = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        public static void Save(string path) => File.WriteAllText(path, store.ToString(Formatting.Indented));

        /// <summary>The rows of a table, as stored.</summary>
        public static JArray Table(string name) => (JArray)(store[name] ??= new JArray());

        /// <summary>The rows of a table read as <typeparamref name="T"/>.</summary>
        public static List<T> Rows<T>(string table) => Table(table).Select(r => WithDefaults(table, r).ToObject<T>()).ToList();

        /// <summary>A release without a Release_Sequence reads as its numeric release number, which orders releases.</summary>
        private static JToken WithDefaults(string table, JToken row) =>
            table == "Releases" && row["Release_Sequence"] == null ? new JObject((JObject)row) { ["Release_Sequence"] = NumericReleaseNumber((string)row["Release_Number"]) } : row;

        /// <summary>Adds a row and gives it the next id in its id column.</summary>
        public static int Insert(string table, string idColumn, object row)
        {
            var rows = Table(table);
            int id = rows.Select(r => (int?)r[idColumn] ?? 0).DefaultIfEmpty(0).Max() + 1;
            var obj = JObject.FromObject(row);
            obj[idColumn] = id;
            rows.Add(obj);
            return id;
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Applications
        public static Applications_Extended[] Applications_GetApplications(int? applicationGroupId = null, YNIndicator? includeInactive = null)
        {
            var groups = Rows<ApplicationGroups>("ApplicationGroups");
            return Rows<Applications_Extended>("Applications")
                .Where(a => applicationGroupId == null || a.ApplicationGroup_Id == applicationGroupId)
                .Where(a => a.Active_Indicator || includeInactive != false)
                .Select(a => { a.ApplicationGroup_Name = groups.FirstOrDefault(g => g.ApplicationGroup_Id == a.ApplicationGroup_Id)?.ApplicationGroup_Name; return a; })
                .ToArray();
        }

        public static ApplicationGroups[] ApplicationGroups_GetApplicationGroups() => Rows<ApplicationGroups>("ApplicationGroups").ToArray();

        /// <summary>Applications with a release that imports a deployable of the given application.</summary>
        public static Applications_Extended[] Applications_GetDependentApplications(int applicationId)
        {
            var importers = Releases_GetReleaseDeployables(null, null).Where(d => d.Referenced_Application_Id == applicationId && d.Application_Id != applicationId).Select(d => d.Application_Id).ToList();
            return Applications_GetApplications().Where(a => importers.Contains(a.Application_Id)).ToArray();
        }

        // Releases
        public sealed partial class ReleaseData
        {
            public Releases_Extended[] Releases_Extended { get; set; }
            public ReleaseConfigurationFiles[] ReleaseConfigurationFiles { get; set; }
        }

        public static Releases_Extended[] Releases_GetReleases(int? applicationId = null, string releaseStatus = null, int? a = null, int? b = null, int? c = null)
        {
            var apps = Rows<Tables.Applications>("Applications");
            return Rows<Releases_Extended>("Releases")
                .Where(r => (applicationId == null || r.Application_Id == applicationId) && (releaseStatus == null || Eq(r.ReleaseStatus_Name, releaseStatus)))
                .Select(r =>
                {
                    r.Application_Name = apps.FirstOrDefault(p => p.Application_Id == r.Application_Id)?.Application_Name;
                    var builds = Builds_GetBuilds(r.Application_Id, r.Release_Number);
                    r.Latest_Build_Number = builds.OrderByDescending(x => x.Build_Sequence).FirstOrDefault()?.Build_Number;
                    // The furthest build is the one promoted through the most stages; the latest one among equals.
                    r.Furthest_Build_Number = builds.OrderByDescending(x => Builds_GetPromotions(x.Build_Id).Count(p => Eq(p.PromotionStatus_Name, Domains.PromotionStatus.Completed)))
                        .ThenByDescending(x => x.Build_Sequence).FirstOrDefault()?.Build_Number;
                    return r;
                })
                .ToArray();
        }

        public static Releases_Extended[] Releases_GetReleasesSlim(int? applicationId = null, string releaseStatus = null) => Releases_GetReleases(applicationId, releaseStatus);
        public static Releases_Extended Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => Releases_GetReleases(applicationId).FirstOrDefault(r => Eq(r.Release_Number, releaseNumber));
        public static Releases_Extended Releases_GetReleaseSlimById(int? releaseId) => Releases_GetReleases().FirstOrDefault(r => r.Release_Id == releaseId);
        public static Releases_Extended Releases_GetReleaseById(int? releaseId) => Releases_GetReleaseSlimById(releaseId);

        public static ReleaseData Releases_GetRelease(int? applicationId, string releaseNumber)
        {
            var release = Releases_GetReleaseSlim(applicationId, releaseNumber);
            return new ReleaseData
            {
                Releases_Extended = release == null ? new Releases_Extended[0] : new[] { release },
                ReleaseConfigurationFiles = Rows<ReleaseConfigurationFiles>("ReleaseConfigurationFiles").Where(f => f.Release_Id == release?.Release_Id).ToArray()
            };
        }

        /// <summary>Deployables of releases, with the names of what they reference.</summary>
        public static ReleaseDeployables_Extended[] Releases_GetReleaseDeployables(int? applicationId, int? releaseId)
        {
            var releases = Rows<Releases>("Releases");
            var deployables = Rows<Deployables>("Deployables");
            var apps = Rows<Tables.Applications>("Applications");
            return Rows<ReleaseDeployables_Extended>("ReleaseDeployables").Select(d =>
            {
                var release = releases.FirstOrDefault(r => r.Release_Id == d.Release_Id);
                d.Application_Id = release?.Application_Id ?? 0;
                d.Release_Number = release?.Release_Number;
                d.Deployable_Name = deployables.FirstOrDefault(x => x.Deployable_Id == d.Deployable_Id)?.Deployable_Name;
                d.Referenced_Application_Name = apps.FirstOrDefault(a => a.Application_Id == d.Referenced_Application_Id)?.Application_Name;
                var referenced = releases.FirstOrDefault(r => r.Application_Id == d.Referenced_Application_Id && Eq(r.Release_Number, d.Referenced_Release_Number));
                d.Referenced_Release_Id = referenced?.Release_Id;
                d.Referenced_Release_Name = referenced?.Release_Name;
                return d;
            })
            .Where(d => (applicationId == null || d.Application_Id == applicationId) && (releaseId == null || d.Release_Id == releaseId))
            .ToArray();
        }

        // Builds
        public static Builds_Extended[] Builds_GetBuilds(int? applicationId = null, string releaseNumber = null, int? a = null, int? b = null)
        {
            var releases = Rows<Releases>("Releases");
            return Rows<Builds_Extended>("Builds").Select(x =>
            {
                var release = releases.FirstOrDefault(r => r.Release_Id == x.Release_Id);
                x.Application_Id = release?.Application_Id ?? x.Application_Id;
                x.Release_Number = release?.Release_Number;
                x.Release_Sequence = release?.Release_Sequence;
                x.Furthest_PipelineStage_Name = Builds_GetPromotions(x.Build_Id).LastOrDefault(p => Eq(p.PromotionStatus_Name, Domains.PromotionStatus.Completed))?.PipelineStage_Name;
                return x;
            })
            .Where(x => (applicationId == null || x.Application_Id == applicationId) && (releaseNumber == null || Eq(x.Release_Number, releaseNumber)))
            .OrderByDescending(x => x.Build_Id)
            .ToArray();
        }

        public static Builds_Extended[] Builds_GetBuildsSlim(int? applicationId, string releaseNumber, string buildStatus, int? a) =>
            Builds_GetBuilds(applicationId, releaseNumber).Where(x => buildStatus == null || Eq(x.BuildStatus_Name, buildStatus)).ToArray();
        public static Builds_Extended Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) => Builds_GetBuilds(applicationId, releaseNumber).FirstOrDefault(x => Eq(x.Build_Number, buildNumber));
        public static Builds_Extended Builds_GetBuildSlim(int? applicationId, string releaseNumber, string buildNumber) => Builds_GetBuild(applicationId, releaseNumber, buildNumber);
        public static Builds_Extended Builds_GetBuildById(int? buildId) => Builds_GetBuilds().FirstOrDefault(x => x.Build_Id == buildId);
        public static BuildPromotions_Extended[] Builds_GetPromotions(int? buildId) => Rows<BuildPromotions_Extended>("BuildPromotions").Where(p => p.Build_Id == buildId).ToArray();

        // Executions
        public static BuildExecutions_Extended Builds_GetExecution(int? executionId) => WithBuild(Rows<BuildExecutions_Extended>("Executions").FirstOrDefault(e => e.Execution_Id == executionId));
        public static Executions_Extended Executions_GetExecution(int? executionId) => Rows<Executions_Extended>("Executions").FirstOrDefault(e => e.Execution_Id == executionId);
        public static PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int? executionId) =>
            Rows<PipelineStageTargetExecutions_Extended>("PipelineStageTargetExecutions").FirstOrDefault(e => e.Execution_Id == executionId);
        public static PipelineStageTargetExecutions_Extended[] Builds_GetStageTargetExecutions(int? applicationId, int? releaseId, int? environmentId, int? buildId, string pipelineStageName) =>
            Rows<PipelineStageTargetExecutions_Extended>("PipelineStageTargetExecutions").Where(e => (buildId == null || e.Build_Id == buildId) && (pipelineStageName == null || Eq(e.PipelineStage_Name, pipelineStageName))).ToArray();
        public static PipelineStageDeploymentExecutions_Extended Executions_GetPipelineStageDeploymentExecution(int? executionId) =>
            Rows<PipelineStageDeploymentExecutions_Extended>("PipelineStageDeploymentExecutions").FirstOrDefault(e => e.Execution_Id == executionId);

        // Environments and servers
        public sealed partial class EnvironmentData
        {
            public Environments_Extended[] Environments_Extended { get; set; }
        }

        public static EnvironmentData Environments_GetEnvironment(int? environmentId) =>
            new EnvironmentData { Environments_Extended = Rows<Environments_Extended>("Environments").Where(e => e.Environment_Id == environmentId).ToArray() };
        public static Servers_Extended[] Servers_GetServers() => Rows<Servers_Extended>("Servers").ToArray();
        public static Servers_Extended[] Servers_GetServersInGroup(int groupServerId) => Servers_GetServers().Where(s => s.Group_Server_Id == groupServerId).ToArray();

        // Artifacts, configuration files, credentials, packages, variables
        public static Artifacts_Extended[] Artifacts_GetArtifactsForBuild(int? buildId) => Rows<Artifacts_Extended>("Artifacts").Where(a => a.Build_Id == buildId).ToArray();
        public static Artifacts_Extended[] Artifacts_GetArtifacts(int? applicationId, string releaseNumber, string buildNumber, string artifactName, int? a) =>
            Artifacts_GetArtifactsForBuild(Builds_GetBuild(applicationId, releaseNumber, buildNumber)?.Build_Id).Where(x => artifactName == null || Eq(x.Artifact_Name, artifactName)).ToArray();

        public sealed partial class ConfigurationFileData
        {
            public ConfigurationFiles_Extended[] ConfigurationFiles_Extended { get; set; }
        }

        public static ConfigurationFileData ConfigurationFiles_GetConfigurationFiles(int? applicationId, int? deployableId = null, YNIndicator? includeInactive = null)
        {
            var versions = Rows<ConfigurationFileVersions>("ConfigurationFileVersions");
            var deployables = Rows<Deployables>("Deployables");
            return new ConfigurationFileData
            {
                ConfigurationFiles_Extended = Rows<ConfigurationFiles_Extended>("ConfigurationFiles")
                    .Where(f => (applicationId == null || f.Application_Id == applicationId) && (deployableId == null || f.Deployable_Id == deployableId) && (f.Active_Indicator || includeInactive != false))
                    .Select(f =>
                    {
                        f.LatestVersion_Version_Number = versions.Where(v => v.ConfigurationFile_Id == f.ConfigurationFile_Id).Select(v => (int?)v.Version_Number).Max();
                        f.Deployable_Name = deployables.FirstOrDefault(d => d.Deployable_Id == f.Deployable_Id)?.Deployable_Name;
                        return f;
                    })
                    .ToArray()
            };
        }

        public static ConfigurationFileInstances_Extended[] ConfigurationFiles_GetConfigurationFileInstances(int? applicationId)
        {
            var files = ConfigurationFiles_GetConfigurationFiles(applicationId).ConfigurationFiles_Extended.Select(f => f.ConfigurationFile_Id).ToList();
            return Rows<ConfigurationFileInstances_Extended>("ConfigurationFileInstances").Where(i => files.Contains(i.ConfigurationFile_Id)).ToArray();
        }

        public static Credentials_Extended[] Credentials_GetCredentials() => Rows<Credentials_Extended>("Credentials").ToArray();

        public static Packages_Extended[] Packages_GetPackages(int? buildId, string packageName, string packageSourceName) =>
            Rows<Packages_Extended>("Packages").Where(p => p.Build_Id == buildId && (packageName == null || Eq(p.Package_Name, packageName)) && (packageSourceName == null || Eq(p.PackageSource_Name, packageSourceName))).ToArray();
        public static Task<Packages_Extended[]> Packages_GetPackagesAsync(int? buildId, string packageName, string packageSourceName) => Task.FromResult(Packages_GetPackages(buildId, packageName, packageSourceName));

        public static Variables_Extended[] Variables_GetPackageVariables(int? buildId) => Rows<Variables_Extended>("Variables").Where(v => v.Build_Id == buildId).ToArray();

        /// <summary>A connection to the store; its procedures are the static ones.</summary>
        public sealed partial class Context : IDisposable
        {
            /// <summary>
            /// The openConnection flag is ignored and nothing is opened or closed. Every procedure
            /// runs against the shared in-memory store, unlike a real data context, which holds a
            /// database connection.
            /// </summary>
            public Context(bool openConnection = true) { }
            public void Dispose() { }

            public ApplicationGroups[] ApplicationGroups_GetApplicationGroups() => DB.ApplicationGroups_GetApplicationGroups();
            public Applications_Extended[] Applications_GetDependentApplications(int applicationId) => DB.Applications_GetDependentApplications(applicationId);
            public Credentials_Extended[] Credentials_GetCredentials() => DB.Credentials_GetCredentials();
            public Task<Packages_Extended[]> Packages_GetPackagesAsync(int? buildId, string packageName, string packageSourceName) => DB.Packages_GetPackagesAsync(buildId, packageName, packageSourceName);
            public Releases_Extended[] Releases_GetReleasesSlim(int? applicationId = null, string releaseStatus = null) => DB.Releases_GetReleasesSlim(applicationId, releaseStatus);
            public ReleaseDeployables_Extended[] Releases_GetReleaseDeployables(int? applicationId, int? releaseId) => DB.Releases_GetReleaseDeployables(applicationId, releaseId);
            public Servers_Extended[] Servers_GetServers() => DB.Servers_GetServers();
            public Servers_Extended[] Servers_GetServersInGroup(int groupServerId) => DB.Servers_GetServersInGroup(groupServerId);
        }
    }
}
