// Plain stand-in of the host's secure resources: rows of the store's SecureResources table (SecureResource_Name,
// ResourceType_Name, Application_Id, Configuration with the property values); the resource types are SecureResource
// classes of the loaded assemblies, named by class name.
using System.Reflection;
using System.Security;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Git;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.Extensibility.SecureResources
{
    public enum SecureResourceType { GitRepository }

    public abstract partial class SecureResource
    {
        /// <summary>The resource of that name and kind for the context's application (else a global one), or null.</summary>
        public static SecureResource TryCreate(SecureResourceType type, string name, IResourceResolutionContext context)
        {
            var row = Rows(Kind(type), context).FirstOrDefault(r => string.Equals((string)r.Row["SecureResource_Name"], name, StringComparison.OrdinalIgnoreCase));
            if (row.Type == null)
                return null;
            var resource = (SecureResource)Activator.CreateInstance(row.Type);
            foreach (var p in row.Type.GetPersistentProperties(true))
            {
                var value = (string)row.Row["Configuration"]?[p.Name];
                if (value != null)
                    p.SetValue(resource, p.PropertyType == typeof(SecureString) ? AH.CreateSecureString(value) : Convert.ChangeType(value, p.PropertyType));
            }
            return resource;
        }

        internal static Type Kind(SecureResourceType type) => type switch
        {
            SecureResourceType.GitRepository => typeof(GitRepository),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };

        /// <summary>The rows of resources of that kind in the context, those of its application first.</summary>
        internal static IEnumerable<(JToken Row, Type Type)> Rows(Type kind, IResourceResolutionContext context) => DB.Table("SecureResources")
            .Where(r => (int?)r["Application_Id"] == null || (int?)r["Application_Id"] == context?.ApplicationId)
            .OrderByDescending(r => (int?)r["Application_Id"] != null)
            .Select(r => (Row: r, Type: FindType((string)r["ResourceType_Name"])))
            .Where(r => r.Type != null && kind.IsAssignableFrom(r.Type));

        private static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => typeof(SecureResource).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The names of the resources of type <typeparamref name="T"/> for the edited component's application.</summary>
    public sealed partial class SecureResourceSuggestionProvider<T> : ISuggestionProvider where T : SecureResource
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config) =>
            Task.FromResult(SecureResource.Rows(typeof(T), config as IResourceResolutionContext).Select(r => (string)r.Row["SecureResource_Name"]).Distinct());
    }
}
