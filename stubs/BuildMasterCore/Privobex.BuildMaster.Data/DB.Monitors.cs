// Plain stand-in of the host's data layer: procedures of resources and of CI projects' builds (tables SecureResources,
// CIServerBuilds).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.TableTypes;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>The newest stored builds of the resource's CI project, newest first.</summary>
        public static Task<CIServerBuilds_Extended[]> CIServerBuilds_GetBuildsAsync(int secureResourceId, int count) =>
            Task.FromResult(Rows<CIServerBuilds_Extended>("CIServerBuilds").Where(b => b.SecureResource_Id == secureResourceId).OrderByDescending(b => b.CIBuild_Date).Take(count).ToArray());

        public sealed partial class Context
        {
            /// <summary>Adds the builds the store lacks and updates the others (keeping the build each was imported into).</summary>
            public Task CIServerBuilds_EnsureBuildsAsync(int secureResourceId, IEnumerable<CIServerBuildEntry> builds)
            {
                var table = Table("CIServerBuilds");
                foreach (var build in builds)
                {
                    var row = table.OfType<JObject>().FirstOrDefault(r => (int)r["SecureResource_Id"] == secureResourceId && (string)r["CIBuild_Id"] == build.CIBuild_Id);
                    var values = JObject.FromObject(build);
                    values["SecureResource_Id"] = secureResourceId;
                    values["LastImported_Build_Id"] = row?["LastImported_Build_Id"] ?? values["LastImported_Build_Id"];
                    if (row == null)
                        table.Add(values);
                    else
                        row.Replace(values);
                }
                return Task.CompletedTask;
            }

            public Task<int> SecureResources_CreateOrUpdateSecureResourceAsync(string SecureResource_Name, string SecureResource_Description, int? Application_Id, string ResourceType_Code, string Resource_Configuration, string Credential_Name, int? SecureResource_Id)
            {
                var values = new { SecureResource_Name, SecureResource_Description, Application_Id, ResourceType_Code, Resource_Configuration, Credential_Name };
                var row = Table("SecureResources").OfType<JObject>().FirstOrDefault(r => (int?)r["SecureResource_Id"] == SecureResource_Id);
                if (row == null)
                    return Task.FromResult(Insert("SecureResources", "SecureResource_Id", values));
                row.Merge(JObject.FromObject(values), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
                return Task.FromResult(SecureResource_Id.Value);
            }
        }
    }
}
