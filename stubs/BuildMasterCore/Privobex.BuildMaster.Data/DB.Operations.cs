// Plain stand-in of the host's data layer: the stored procedures that operations call, on the store's rows.
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>
        /// Serves the data calls that operations make, from the store's in-memory rows. Reads take
        /// table rows as records, filter them with Eq and return arrays or lists, and each async
        /// form wraps the same result in an already completed task. WithNames looks up each build's
        /// release and application rows to fill in their names, and keeps a pipeline name that is
        /// already set. Writes change the shared rows in place: Compact drops null properties, so
        /// an absent scope column reads as null. SetVariable updates the Variables row whose name
        /// and all eight scope columns match; when none does, it adds one and stores the value as
        /// UTF-8 text.
        /// </summary>
        private static readonly string[] VariableScopeColumns = { "Application_Id", "ApplicationGroup_Id", "Deployable_Id", "Environment_Id", "ServerRole_Id", "Server_Id", "Release_Id", "Build_Id" };

        /// <summary>The row without its null values (a missing column reads as the row type's default).</summary>
        internal static JObject Compact(object row)
        {
            var obj = JObject.FromObject(row);
            foreach (var p in obj.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
                p.Remove();
            return obj;
        }

        public static List<Releases_Extended> Releases_GetReleases(int applicationId, string releaseStatus) => Releases_GetReleases((int?)applicationId, releaseStatus, null, null, null).ToList();

        /// <summary>Builds of the application (and release) in that status, with application, release and pipeline names.</summary>
        public static IReadOnlyList<Builds_Extended> Builds_GetBuilds(int applicationId, string releaseNumber, string buildStatus) =>
            WithNames(Builds_GetBuilds((int?)applicationId, releaseNumber, null, null)).Where(b => buildStatus == null || Eq(b.BuildStatus_Name, buildStatus)).ToList();

        internal static Builds_Extended[] WithNames(IEnumerable<Builds_Extended> builds)
        {
            var releases = Rows<Releases>("Releases");
            var apps = Rows<Tables.Applications>("Applications");
            return builds.Select(b =>
            {
                var release = releases.FirstOrDefault(r => r.Release_Id == b.Release_Id);
                b.Application_Name = apps.FirstOrDefault(a => a.Application_Id == b.Application_Id)?.Application_Name;
                b.Release_Name = release?.Release_Name;
                b.Pipeline_Name ??= release?.Pipeline_Name;
                return b;
            }).ToArray();
        }

        public static Task<BuildPromotions_Extended[]> Builds_GetPromotionsAsync(int buildId) => Task.FromResult(Builds_GetPromotions(buildId));
        public static Task<Servers_Extended[]> Servers_GetServersAsync(bool? includeInactive = null) => Task.FromResult(Servers_GetServers().Where(s => s.Active_Indicator || includeInactive != false).ToArray());

        /// <summary>Adds a package to the build; gives its id.</summary>
        public static int Packages_CreatePackage(string packageName, string packageSourceName, string version, int? buildId, int? executionId, string a, string packageType, string b) =>
            Insert("Packages", "Package_Id", Compact(new
            {
                Build_Id = buildId,
                Package_Name = packageName,
                Version_Text = version,
                PackageSource_Name = packageSourceName,
                Active_Indicator = true,
                Execution_Id = executionId,
                PackageType_Name = packageType,
            }));

        public static Task<Packages_Extended> Packages_GetPackageAsync(int packageId) => Task.FromResult(Rows<Packages_Extended>("Packages").FirstOrDefault(p => p.Package_Id == packageId));

        /// <summary>Creates or updates the variable of that name whose scope columns are exactly the given ones.</summary>
        private static void SetVariable(string name, string type, byte[] value, Dictionary<string, int?> scope)
        {
            var rows = Table("Variables");
            var row = rows.OfType<JObject>().FirstOrDefault(r => Eq((string)r["Variable_Name"], name) && VariableScopeColumns.All(c => (int?)r[c] == (scope.TryGetValue(c, out var id) ? id : null)));
            if (row == null)
            {
                row = Compact(scope);
                row["Variable_Name"] = name;
                rows.Add(row);
            }
            row["Variable_Value"] = Encoding.UTF8.GetString(value);
            row["ValueType_Code"] = type;
        }

        public sealed partial class Context
        {
            public Task<Environments_Extended[]> Environments_GetEnvironmentsAsync() => DB.Environments_GetEnvironmentsAsync();
            public Task<ServerRoles[]> ServerRoles_GetServerRolesAsync() => DB.ServerRoles_GetServerRolesAsync();
            public Task<Servers_Extended[]> Servers_GetServersAsync() => DB.Servers_GetServersAsync();
            public Task<ApplicationGroups[]> ApplicationGroups_GetApplicationGroupsAsync() => DB.ApplicationGroups_GetApplicationGroupsAsync();

            public Deployables[] Applications_GetDeployables(int? applicationId) => Rows<Deployables>("Deployables").Where(d => d.Application_Id == applicationId).ToArray();
            public Task<Deployables[]> Applications_GetDeployablesAsync(int? applicationId) => Task.FromResult(this.Applications_GetDeployables(applicationId));
            public ImportedDeployables[] Applications_GetImportedDeployables(int applicationId) => Rows<ImportedDeployables>("ImportedDeployables").Where(d => d.Application_Id == applicationId).ToArray();

            public Releases_Extended Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => DB.Releases_GetReleaseSlim(applicationId, releaseNumber);
            public Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) =>
                Task.FromResult(Rows<Releases_Slim>("Releases").FirstOrDefault(r => r.Application_Id == applicationId && Eq(r.Release_Number, releaseNumber)));
            public Task<Releases_Slim> Releases_GetReleaseSlimByIdAsync(int? releaseId) => Task.FromResult(Rows<Releases_Slim>("Releases").FirstOrDefault(r => r.Release_Id == releaseId));

            public Task<Builds_Extended[]> Builds_GetBuildsForReleaseAsync(int releaseId, string buildStatus) =>
                Task.FromResult(WithNames(Builds_GetBuilds()).Where(b => b.Release_Id == releaseId && (buildStatus == null || Eq(b.BuildStatus_Name, buildStatus))).ToArray());

            /// <summary>The application's builds (in that release and status), the newest first; at most <paramref name="top"/>.</summary>
            public Task<Builds_Extended[]> Builds_GetBuildsAsync(int? applicationId, string releaseNumber = null, string buildStatus = null, int? top = null) =>
                Task.FromResult(WithNames(Builds_GetBuilds(applicationId, releaseNumber)).Where(b => buildStatus == null || Eq(b.BuildStatus_Name, buildStatus))
                    .OrderByDescending(b => b.Build_Id).Take(top ?? int.MaxValue).ToArray());


            public Task<Plans_Extended[]> Plans_GetPlansAsync(int? applicationId, string planTypeCode) =>
                Task.FromResult(Rows<Plans_Extended>("Plans").Where(p => (p.Application_Id == null || p.Application_Id == applicationId) && (planTypeCode == null || Eq(p.PlanType_Code, planTypeCode))).ToArray());

            public Task Variables_CreateOrUpdateVariableAsync(string name, string type, byte[] value, int? environmentId, int? serverRoleId, int? serverId, int? applicationGroupId, int? applicationId, int? deployableId)
            {
                SetVariable(name, type, value, new Dictionary<string, int?>
                {
                    ["Environment_Id"] = environmentId,
                    ["ServerRole_Id"] = serverRoleId,
                    ["Server_Id"] = serverId,
                    ["ApplicationGroup_Id"] = applicationGroupId,
                    ["Application_Id"] = applicationId,
                    ["Deployable_Id"] = deployableId,
                });
                return Task.CompletedTask;
            }

            public void Variables_CreateOrUpdateReleaseVariable(int releaseId, string name, string type, byte[] value, bool a, bool b) =>
                SetVariable(name, type, value, new Dictionary<string, int?> { ["Release_Id"] = releaseId });

            public void Variables_CreateOrUpdateBuildVariable(int buildId, string name, string type, byte[] value, bool a, bool b) =>
                SetVariable(name, type, value, new Dictionary<string, int?> { ["Build_Id"] = buildId });

            public Task Variables_CreateOrUpdateBuildVariableAsync(int buildId, string name, string type, byte[] value, bool promote, bool yn)
            {
                this.Variables_CreateOrUpdateBuildVariable(buildId, name, type, value, promote, yn);
                return Task.CompletedTask;
            }
        }
    }
}
