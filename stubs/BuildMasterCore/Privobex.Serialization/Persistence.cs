// Plain stand-in of the host's persistence attributes (Privobex.Serialization): not the real server.
using System.Reflection;

namespace Privobex.Serialization
{
    /// <summary>A property saved with the component's configuration.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class PersistentAttribute : Attribute
    {
        public bool Encrypted { get; set; }
    }

    /// <summary>An older type name that a saved configuration may carry.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class PersistFromAttribute : Attribute
    {
        public PersistFromAttribute(string typeName) => this.TypeName = typeName;
        public string TypeName { get; }
    }

    public static partial class Persistence
    {
        public static IEnumerable<PropertyInfo> GetPersistentProperties(this Type type, bool includeInherited) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance | (includeInherited ? 0 : BindingFlags.DeclaredOnly))
                .Where(p => p.IsDefined(typeof(PersistentAttribute), true));
    }
}
