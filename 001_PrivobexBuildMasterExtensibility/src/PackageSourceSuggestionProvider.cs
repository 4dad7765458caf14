/*
 * Offers the names of every package source the SDK returns as suggestions. The configuration
 * argument is ignored, and the list is built synchronously, then wrapped in a completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class PackageSourceSuggestionProvider : ISuggestionProvider
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            return Task.FromResult(SDK.GetPackageSources().Select(s => s.ResourceInfo.Name));
        }
    }
}
