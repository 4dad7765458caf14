// Plain stand-in of the host server's extension manager: the components are the classes of the loaded assemblies.
using System.Reflection;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility
{
    public enum ExtensionComponentFilterOptions { None }

    /// <summary>A component class: its name (first script alias, else the class name) and type.</summary>
    public sealed partial class ExtensionComponent
    {
        public string Name { get; set; }
        public Type ComponentType { get; set; }
    }

    public static partial class ExtensionsManager
    {
        /// <summary>Non-abstract classes of the loaded assemblies deriving from <typeparamref name="T"/>.</summary>
        public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<T>(ExtensionComponentFilterOptions options = default) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => new ExtensionComponent { Name = t.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias ?? t.Name, ComponentType = t });
    }
}
