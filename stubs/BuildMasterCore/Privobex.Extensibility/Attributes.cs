// Plain stand-in of the host's SDK (Privobex.Extensibility): not the real server.
namespace Privobex.Extensibility
{
    /// <summary>Name of a component (or of a property) in scripts.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class ScriptAliasAttribute : Attribute
    {
        public ScriptAliasAttribute(string alias) => this.Alias = alias;
        public string Alias { get; }
        public bool Obsolete { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class LegacyAliasAttribute : Attribute
    {
        public LegacyAliasAttribute(string alias) => this.Alias = alias;
        public string Alias { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class UndisclosedAttribute : Attribute
    {
    }

    /// <summary>Server-wide resources that components read (container sources ...), from the store.</summary>
    public static partial class SDK
    {
        public sealed partial class ContainerSource
        {
            public string Name { get; set; }
            public string RegistryUrl { get; set; }
        }

        public static IEnumerable<ContainerSource> GetContainerSources() => Privobex.BuildMaster.Data.DB.Rows<ContainerSource>("ContainerSources");
    }
}
