/*
 * Suggests the Name of each extension component whose base class is DatabaseConnection, in a
 * completed task; config is ignored.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class DatabaseTypeSuggestionProvider : ISuggestionProvider
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            return Task.FromResult(
                ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>().Select(p => p.Name)
            );
        }
    }
}
