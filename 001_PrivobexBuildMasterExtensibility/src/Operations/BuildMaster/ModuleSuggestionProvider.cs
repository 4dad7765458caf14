/*
 * Lists the modules of the application in the configuration's resolution context as suggestion
 * strings, each raft item id made relative to that application; a configuration that isn't an
 * IResourceResolutionContext passes a null application id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster;

internal sealed class ModuleSuggestionProvider : ISuggestionProvider
{
    public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
    {
        using var items = new RaftItemSource(false);
        // ToList runs the projection before items is disposed at the end of the method.
        return (await items.GetAllItemsForContextAsync((ApplicationId)(config as IResourceResolutionContext)?.ApplicationId, RaftItemType.Module))
            .Select(i => i.RaftItemId.ToAppRelativeId((ApplicationId)(config as IResourceResolutionContext)?.ApplicationId))
            .ToList();
    }
}
