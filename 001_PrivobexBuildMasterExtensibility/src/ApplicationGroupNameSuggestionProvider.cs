/*
 * Suggests the name of every application group returned by the database query and ignores config;
 * the Select is deferred, so names are read when the caller enumerates.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class ApplicationGroupNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var groups = await DB.ApplicationGroups_GetApplicationGroupsAsync().ConfigureAwait(false);

            return groups.Select(a => a.ApplicationGroup_Name);
        }
    }
}
