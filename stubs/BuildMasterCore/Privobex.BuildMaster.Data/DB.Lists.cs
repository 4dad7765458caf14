// Plain stand-in of the host's data layer: procedures that list environments, servers, server roles, configuration
// files, database connections and builds.
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static Task<ApplicationGroups[]> ApplicationGroups_GetApplicationGroupsAsync() => Task.FromResult(ApplicationGroups_GetApplicationGroups());

        /// <summary>The environments that are not deleted.</summary>
        public static Environments_Extended[] Environments_GetEnvironments() => Rows<Environments_Extended>("Environments").Where(e => !e.Deleted_Indicator).ToArray();
        public static Task<Environments_Extended[]> Environments_GetEnvironmentsAsync() => Task.FromResult(Environments_GetEnvironments());

        public sealed partial class EnvironmentServerData
        {
            public EnvironmentServers_Extended[] EnvironmentServers_Extended { get; set; }
        }

        /// <summary>Each server of each environment, with the names of both.</summary>
        public static EnvironmentServerData Environments_GetEnvironmentsAndServers(YNIndicator includeDeletedIndicator_Env, YNIndicator includeDeletedIndicator_EnvServer = default)
        {
            var environments = Rows<Environments_Extended>("Environments").Where(e => !e.Deleted_Indicator || includeDeletedIndicator_Env).ToArray();
            var servers = Servers_GetServers();
            return new EnvironmentServerData
            {
                EnvironmentServers_Extended = Rows<EnvironmentServers_Extended>("EnvironmentServers")
                    .Where(es => !es.Deleted_Indicator || includeDeletedIndicator_EnvServer)
                    .Select(es =>
                    {
                        var environment = environments.FirstOrDefault(e => e.Environment_Id == es.Environment_Id);
                        var server = servers.FirstOrDefault(s => s.Server_Id == es.Server_Id);
                        if (environment == null || server == null)
                            return null;
                        es.Environment_Name = environment.Environment_Name;
                        es.Server_Name = server.Server_Name;
                        es.ServerType_Code = server.ServerType_Code;
                        es.Server_Active_Indicator = server.Active_Indicator;
                        return es;
                    })
                    .Where(es => es != null)
                    .ToArray()
            };
        }

        public static Task<EnvironmentServerData> Environments_GetEnvironmentsAndServersAsync(YNIndicator includeDeletedIndicator_Env, YNIndicator includeDeletedIndicator_EnvServer = default) =>
            Task.FromResult(Environments_GetEnvironmentsAndServers(includeDeletedIndicator_Env, includeDeletedIndicator_EnvServer));

        public static Task<Servers_Extended[]> Servers_GetServersAsync(bool includeInactive) => Task.FromResult(Servers_GetServers().Where(s => s.Active_Indicator || includeInactive).ToArray());

        public static Task<ServerRoles[]> ServerRoles_GetServerRolesAsync() => Task.FromResult(Rows<ServerRoles>("ServerRoles").ToArray());

        public static Task<ConfigurationFileData> ConfigurationFiles_GetConfigurationFilesAsync(int? applicationId, int? deployableId = null, YNIndicator? includeInactive = null, int? a = null, int? b = null) =>
            Task.FromResult(ConfigurationFiles_GetConfigurationFiles(applicationId, deployableId, includeInactive));

        public sealed partial class ConfigurationFileData
        {
            public ConfigurationFileInstances_Extended[] ConfigurationFileInstances_Extended { get; set; }
        }

        /// <summary>One configuration file and its instances.</summary>
        public static Task<ConfigurationFileData> ConfigurationFiles_GetConfigurationFileAsync(int configurationFileId, bool includeInactive) => Task.FromResult(new ConfigurationFileData
        {
            ConfigurationFiles_Extended = Rows<ConfigurationFiles_Extended>("ConfigurationFiles").Where(f => f.ConfigurationFile_Id == configurationFileId).ToArray(),
            ConfigurationFileInstances_Extended = Rows<ConfigurationFileInstances_Extended>("ConfigurationFileInstances")
                .Where(i => i.ConfigurationFile_Id == configurationFileId && (i.Active_Indicator || includeInactive)).ToArray()
        });

        /// <summary>The database connections of the application.</summary>
        public static Task<Tables.DatabaseConnections[]> DatabaseConnections_GetConnectionsAsync(int? applicationId) =>
            Task.FromResult(Rows<Tables.DatabaseConnections>("DatabaseConnections").Where(c => applicationId == null || c.Application_Id == applicationId).ToArray());

        /// <summary>The application's builds of that status, newest first, at most <paramref name="top"/>.</summary>
        public static Task<Builds_Extended[]> Builds_GetBuildsAsync(int? applicationId, string buildStatus = null, int? top = null) =>
            Task.FromResult(Builds_GetBuilds(applicationId).Where(x => buildStatus == null || Eq(x.BuildStatus_Name, buildStatus))
                .OrderByDescending(x => x.Build_Id).Take(top ?? int.MaxValue).ToArray());

        public sealed partial class Context
        {
            public Task<ConfigurationFileData> ConfigurationFiles_GetConfigurationFilesAsync(int? applicationId) => DB.ConfigurationFiles_GetConfigurationFilesAsync(applicationId);
            public Task<ConfigurationFileData> ConfigurationFiles_GetConfigurationFileAsync(int configurationFileId, bool includeInactive) => DB.ConfigurationFiles_GetConfigurationFileAsync(configurationFileId, includeInactive);
            public Task<Builds_Extended[]> Builds_GetBuildsAsync(int? applicationId, string buildStatus = null, int? top = null) => DB.Builds_GetBuildsAsync(applicationId, buildStatus, top);
            public Task<Packages_Extended[]> Packages_GetPackagesAsync(int? buildId) => DB.Packages_GetPackagesAsync(buildId, null, null);
        }
    }
}
