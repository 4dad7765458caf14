// Plain stand-in of the host's data layer: rows that issue-tracking, source control and server pool operations read
// (application issue-tracking settings, issues, providers, servers and server roles).
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Applications_Extended
    {
        public string IssueTracking_CategoryIdList_Text { get; set; }
        public string IssueTracking_Filter_Configuration { get; set; }
        public bool IssueTracking_AllowBuildMasterIssues_Indicator { get; set; }
    }

    public partial class Issues_Extended
    {
        public bool BuildMasterIssue_Indicator { get; set; }
        public string Closed_Build_Number { get; set; }
    }

    /// <summary>An extension configured on the server (issue tracker, source control ...), saved as persisted object XML.</summary>
    public partial class Providers
    {
        public int Provider_Id { get; set; }
        public string Provider_Name { get; set; }
        public string ProviderType_Code { get; set; }
        public string Provider_Configuration { get; set; }
    }

    public partial class Servers
    {
        public bool Active_Indicator { get; set; }
    }

    public partial class ServerRoleServers
    {
        public int ServerRole_Id { get; set; }
        public int Server_Id { get; set; }
    }
}
