// Plain stand-in of the host's package sources (Privobex.Extensions.PackageSources): rows of the store's PackageSources
// table (PackageSource_Name, Format_Name).
using Privobex.BuildMaster.Data;

namespace Privobex.Extensions.PackageSources
{
    public enum PackageSourceIdFormat { UPack, BuildMaster, NuGet }

    public sealed partial class PackageSourceId
    {
        public PackageSourceIdFormat Format { get; set; }
    }

    public sealed partial class PackageSource
    {
        public string PackageSource_Name { get; set; }
        public string Format_Name { get; set; }

        public PackageSourceId SourceId => new() { Format = (PackageSourceIdFormat)Enum.Parse(typeof(PackageSourceIdFormat), this.Format_Name, true) };
        public override string ToString() => this.PackageSource_Name;
    }

    public static partial class AhPackages
    {
        /// <summary>The package source of that name, or null.</summary>
        public static Task<PackageSource> GetPackageSourceAsync(string name, object context) =>
            Task.FromResult(DB.Rows<PackageSource>("PackageSources").FirstOrDefault(s => string.Equals(s.PackageSource_Name, name, StringComparison.OrdinalIgnoreCase)));
    }
}
