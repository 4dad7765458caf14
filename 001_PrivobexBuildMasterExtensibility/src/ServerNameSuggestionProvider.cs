/*
 * Suggests the name of every server row the database query returns; config is ignored and the
 * projection runs only when enumerated.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class ServerNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var groups = await DB.Servers_GetServersAsync(false).ConfigureAwait(false);

            return groups.Select(a => a.Server_Name);
        }
    }
}
