/*
 * Suggests the script names of the registered operations. Each operation needs an alias that is
 * not marked obsolete. The name is qualified with a namespace taken from the type's attribute, or
 * else from its assembly's, unless that attribute prefers unqualified names. The names are then
 * sorted.
 */
using System.Reflection;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility;

internal sealed class OperationNameSuggestionProvider : ISuggestionProvider
{
    public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
    {
        return Task.FromResult(
            ExtensionsManager.GetComponentsByBaseClass<Operation>(default(ExtensionComponentFilterOptions))
                .Select(static c => (c, alias: c.ComponentType.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault(a => !a.Obsolete)?.Alias))
                .Where(static a => a.alias != null)
                .Select(static a => (a, nsAttr: a.c.ComponentType.GetCustomAttribute<ScriptNamespaceAttribute>() ?? a.c.ComponentType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()))
                .Select(static a => (a, unqualified: a.nsAttr?.PreferUnqualified ?? false))
                .Select(static a => (a, fullName: new QualifiedName(a.a.a.alias!, a.unqualified ? null : a.a.nsAttr?.Namespace).ToString()))
                .OrderBy(static a => a.fullName)
                .Select(static a => a.fullName)
        );
    }
}
