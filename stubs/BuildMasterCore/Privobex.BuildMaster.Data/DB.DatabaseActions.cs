// Plain stand-in of the host's data layer: the procedures of database connections and configuration files that the legacy
// database and configuration actions call (tables DatabaseConnections, ConfigurationFiles, ConfigurationFileInstances).
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>Connections of the application (all with null) usable in the environment (all with null).</summary>
        public static Tables.DatabaseConnections[] DatabaseConnections_GetConnections(int? applicationId, int? environmentId = null) =>
            Rows<Tables.DatabaseConnections>("DatabaseConnections")
                .Where(c => (applicationId == null || c.Application_Id == applicationId) && (environmentId == null || c.Environment_Id == null || c.Environment_Id == environmentId))
                .ToArray();

        public static Tables.DatabaseConnections DatabaseConnections_GetConnection(int databaseConnectionId) =>
            Rows<Tables.DatabaseConnections>("DatabaseConnections").FirstOrDefault(c => c.DatabaseConnection_Id == databaseConnectionId);

        /// <summary>A release number as a number that sorts as releases do: up to four parts of 16 bits, e.g. 1.2 is 1·2⁴⁸ + 2·2³²;
        /// a part that is no number counts as 0.</summary>
        public static long NumericReleaseNumber(string releaseNumber)
        {
            var parts = (releaseNumber ?? string.Empty).Split('.');
            long value = 0;
            for (int i = 0; i < 4; i++)
                value = (value << 16) | (i < parts.Length && ushort.TryParse(parts[i], out var part) ? part : 0L);
            return value;
        }

        public static ConfigurationFileData ConfigurationFiles_GetConfigurationFile(int configurationFileId) =>
            new ConfigurationFileData { ConfigurationFiles_Extended = ConfigurationFiles_GetConfigurationFiles(null).ConfigurationFiles_Extended.Where(f => f.ConfigurationFile_Id == configurationFileId).ToArray() };

        /// <summary>The files of the application (and deployable) with their instances.</summary>
        public static ConfigurationFileData ConfigurationFiles_GetConfigurationFiles(int? applicationId, int? deployableId, YNIndicator? includeInactive, YNIndicator? a, int? b = null)
        {
            var data = ConfigurationFiles_GetConfigurationFiles(applicationId, deployableId, includeInactive);
            data.ConfigurationFileInstances_Extended = ConfigurationFiles_GetConfigurationFileInstances(applicationId, deployableId, includeInactive)
                .Where(i => data.ConfigurationFiles_Extended.Any(f => f.ConfigurationFile_Id == i.ConfigurationFile_Id))
                .ToArray();
            return data;
        }

        /// <summary>Instances of the files of the application (and deployable), with their file's path, application and state.</summary>
        public static ConfigurationFileInstances_Extended[] ConfigurationFiles_GetConfigurationFileInstances(int? applicationId, int? deployableId, YNIndicator? includeInactive = null)
        {
            var files = ConfigurationFiles_GetConfigurationFiles(applicationId, deployableId).ConfigurationFiles_Extended;
            return Rows<ConfigurationFileInstances_Extended>("ConfigurationFileInstances")
                .Where(i => i.Active_Indicator || includeInactive != false)
                .Join(files, i => i.ConfigurationFile_Id, f => f.ConfigurationFile_Id, (i, f) =>
                {
                    i.FilePath_Text = f.FilePath_Text;
                    i.Application_Id = f.Application_Id;
                    i.ConfigurationFile_Active_Indicator = f.Active_Indicator;
                    return i;
                })
                .ToArray();
        }
    }
}
