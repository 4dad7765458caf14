/*
 * Suggests package names for the editor's application by merging the packages of up to five of its
 * active builds into one sorted set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility;

internal sealed class PackageNameSuggestionProvider : ISuggestionProvider
{
    public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
    {
        // Outside a resource-resolution context with an application id, there is nothing to query,
        // so the list is empty.
        if (config.EditorContext is not IResourceResolutionContext { ApplicationId: int appId })
            return Enumerable.Empty<string>();

        using var db = new Context();

        var builds = await db.Builds_GetBuildsAsync(appId, buildStatus: "Active", top: 5).ConfigureAwait(false);
        // Names that differ only in case count as one entry, and the casing seen first is kept.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var build in builds)
        {
            var packages = await db.Packages_GetPackagesAsync(build.Build_Id).ConfigureAwait(false);
            // Duplicate names across builds are ignored by the set.
            names.UnionWith(packages.Select(static p => p.Package_Name));
        }

        return names;
    }
}
