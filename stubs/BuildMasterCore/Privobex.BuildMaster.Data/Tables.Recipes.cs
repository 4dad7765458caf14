// Plain stand-in of the host's data layer: the server columns and the server status that recipes use.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Servers
    {
        public string ServerType_Code { get; set; }
        public string Agent_Configuration { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class ServerStatus
    {
        public const string ForcingUpdate = "ForcingUpdate";
    }
}
