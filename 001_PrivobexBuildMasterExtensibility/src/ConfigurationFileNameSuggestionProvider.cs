/*
 * Suggests configuration file names for the application in the configuration's resolution context.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class ConfigurationFileNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            // Without a resolution context or an application id there is nothing to scope the
            // query, so the result is empty.
            if (config is not IResourceResolutionContext ctx || ctx.ApplicationId == null)
                return Enumerable.Empty<string>();

            var configFiles = await DB.ConfigurationFiles_GetConfigurationFilesAsync(ctx.ApplicationId, null, null, null, null);

            // A null ConfigurationFile_Name falls back to FilePath_Text; an empty name is kept,
            // since ?? tests only for null.
            return configFiles.ConfigurationFiles_Extended.Select(cf => cf.ConfigurationFile_Name ?? cf.FilePath_Text);
        }
    }
}
