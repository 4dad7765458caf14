/*
 * Suggests the name of every server role the database query returns; config is ignored, and names
 * are projected lazily when the caller enumerates.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class ServerRoleNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var groups = await DB.ServerRoles_GetServerRolesAsync().ConfigureAwait(false);
            return groups.Select(a => a.ServerRole_Name);
        }
    }
}
