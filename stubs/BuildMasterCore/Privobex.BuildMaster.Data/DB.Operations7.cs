// Plain stand-in of the host's data layer: procedures of issue-tracking, source control and server pool operations
// (tables Issues, Providers, Servers, ServerRoles, ServerRoleServers).
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>Closes an issue of the application, recording the build that closed it.</summary>
        public static void Issues_CloseIssue(int applicationId, int issueId, string buildNumber)
        {
            var issue = Table("Issues").FirstOrDefault(i => (int?)i["Application_Id"] == applicationId && (int?)i["Issue_Id"] == issueId) ?? throw new ArgumentException($"Issue #{issueId} was not found.");
            issue["Closed_Indicator"] = true;
            issue["Closed_Build_Number"] = buildNumber;
        }

        public static Providers Providers_GetProvider(int? providerId) => Rows<Providers>("Providers").FirstOrDefault(p => p.Provider_Id == providerId);

        /// <summary>The providers of a type (all when null); the other two filters are not used by the stand-in.</summary>
        public static Providers[] Providers_GetProviders(string providerTypeCode, object a, object b) =>
            Rows<Providers>("Providers").Where(p => providerTypeCode == null || Eq(p.ProviderType_Code, providerTypeCode)).ToArray();

        public sealed partial class Context
        {
            public Servers[] Servers_GetServers(YNIndicator includeInactive) => Rows<Servers>("Servers").Where(s => s.Active_Indicator || includeInactive).ToArray();
            public ServerRoles[] ServerRoles_GetServerRoles() => Rows<ServerRoles>("ServerRoles").ToArray();
            public ServerRoleServers[] ServerRoles_GetServerRoleServers(int serverRoleId) => Rows<ServerRoleServers>("ServerRoleServers").Where(s => s.ServerRole_Id == serverRoleId).ToArray();
        }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class ProviderTypes
    {
        public const string SourceControl = "SourceControl", IssueTracking = "IssueTracking";
    }
}
