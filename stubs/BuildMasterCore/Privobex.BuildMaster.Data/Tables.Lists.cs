// Plain stand-in of the host's data layer: rows of environments, servers, server roles and database connections.
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Environments_Extended
    {
        public bool Deleted_Indicator { get; set; }
    }

    /// <summary>A server in an environment (table EnvironmentServers: Environment_Id, Server_Id, Deleted_Indicator).</summary>
    public partial class EnvironmentServers_Extended
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string ServerType_Code { get; set; }
        public YNIndicator Server_Active_Indicator { get; set; }
        public bool Deleted_Indicator { get; set; }
    }

    public partial class ServerRoles
    {
        public int ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
    }

    public partial class DatabaseConnections
    {
        public int DatabaseConnection_Id { get; set; }
        public string DatabaseConnection_Name { get; set; }
        public int? Application_Id { get; set; }
    }
}
