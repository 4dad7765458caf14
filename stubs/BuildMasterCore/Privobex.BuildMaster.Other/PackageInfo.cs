// Plain stand-in of the host server: a build's package with its metadata (the upack.json stored with the package row).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.DataModels
{
    public sealed partial class PackageInfo
    {
        private PackageInfo(PackageMetadata package) => this.Package = package;
        public PackageMetadata Package { get; }

        public static Task<PackageInfo> CreateAsync(Packages_Extended row, DB.Context db)
        {
            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["name"] = row.Package_Name, ["version"] = row.Version_Text };
            if (!string.IsNullOrEmpty(row.Metadata_Json))
            {
                foreach (var p in JObject.Parse(row.Metadata_Json).Properties())
                    properties[p.Name] = p.Value is JValue v ? v.Value : p.Value.ToString(Newtonsoft.Json.Formatting.None);
            }
            return Task.FromResult(new PackageInfo(new PackageMetadata(properties)));
        }

        public sealed partial class PackageMetadata
        {
            public PackageMetadata(IReadOnlyDictionary<string, object> properties) => this.AllProperties = properties;
            public IReadOnlyDictionary<string, object> AllProperties { get; }
        }
    }
}
