// Plain stand-in of the host's data layer: the servers of every type, and a server row created or changed with its agent.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>Sets the columns of the server with that id, or adds one when the id is null; gives its id.</summary>
        public static int Servers_CreateOrUpdateServer(int? Server_Id, string Server_Name, string ServerType_Code, string Agent_Configuration, bool Active_Indicator)
        {
            var columns = new JObject { ["Server_Name"] = Server_Name, ["ServerType_Code"] = ServerType_Code, ["Agent_Configuration"] = Agent_Configuration, ["Active_Indicator"] = Active_Indicator };
            var row = (JObject)Table("Servers").FirstOrDefault(r => Server_Id != null && (int?)r["Server_Id"] == Server_Id);
            if (row == null)
                return Insert("Servers", "Server_Id", columns);
            row.Merge(columns);
            return Server_Id.Value;
        }

        public sealed partial class Context
        {
            /// <summary>The servers; inactive ones too unless <paramref name="includeInactive"/> is false.</summary>
            public Servers[] Servers_GetServers(bool? includeInactive) => Rows<Servers>("Servers").Where(s => s.Active_Indicator || includeInactive != false).ToArray();
        }
    }
}
