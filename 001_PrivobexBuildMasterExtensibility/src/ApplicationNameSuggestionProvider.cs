/*
 * Returns application names from ApplicationCache in a completed task; config is never read, and
 * the Select runs only when enumerated.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class ApplicationNameSuggestionProvider : ISuggestionProvider
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            return Task.FromResult(
                ApplicationCache.GetApplications(false).Select(a => a.Application_Name)
            );
        }
    }
}
