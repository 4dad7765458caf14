/*
 * Suggests database connection names for the application in the configuration's resolution
 * context.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class DatabaseConnectionNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            // The as-cast and ?. give null when config is not a resolution context and when it has
            // no application id; both return an empty list.
            int? applicationId = (config as IResourceResolutionContext)?.ApplicationId;
            if (!applicationId.HasValue)
            {
                return Enumerable.Empty<string>();
            }

            return (await DB.DatabaseConnections_GetConnectionsAsync(applicationId).ConfigureAwait(false))
                .Select(c => c.DatabaseConnection_Name);
        }
    }
}
