// Plain stand-in of the host's SDK (Privobex.Extensibility): script namespaces and package sources.
namespace Privobex.Extensibility
{
    /// <summary>The namespace of a component's (or an assembly's components') script names.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed partial class ScriptNamespaceAttribute : Attribute
    {
        public ScriptNamespaceAttribute(string ns) => this.Namespace = ns;
        public string Namespace { get; }
        public bool PreferUnqualified { get; set; }
    }

    public static partial class SDK
    {
        public sealed partial class PackageSource
        {
            public PackageSourceInfo ResourceInfo { get; set; }
        }

        public sealed partial class PackageSourceInfo
        {
            public string Name { get; set; }
        }

        /// <summary>The package sources: rows of the store's PackageSources table (Name ...).</summary>
        public static IEnumerable<PackageSource> GetPackageSources() =>
            Privobex.BuildMaster.Data.DB.Rows<PackageSourceInfo>("PackageSources").Select(i => new PackageSource { ResourceInfo = i });
    }
}
