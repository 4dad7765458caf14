/*
 * Suggests instance names of the configuration file chosen by the ConfigurationFileName setting,
 * within the resolution context's application.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class InstanceNameSuggestionProvider : ISuggestionProvider
    {
        public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var configFileName = (string)config["ConfigurationFileName"];
            // Both a file name and an application id are needed to find the file; if either is
            // missing, the result is empty.
            if (string.IsNullOrEmpty(configFileName) || (config as IResourceResolutionContext)?.ApplicationId == null)
                return Enumerable.Empty<string>();

            using (var db = new DB.Context())
            {
                // Builds each file's name as ConfigurationFileNameSuggestionProvider does (name,
                // else path) and compares ignoring case, so "Web.config" finds "web.config"; the
                // first match wins.
                var configFile = (await db.ConfigurationFiles_GetConfigurationFilesAsync((config as IResourceResolutionContext)?.ApplicationId).ConfigureAwait(false))
                    .ConfigurationFiles_Extended
                    .FirstOrDefault(cf => string.Equals(configFileName, (cf.ConfigurationFile_Name ?? cf.FilePath_Text), StringComparison.OrdinalIgnoreCase));

                if (configFile == null)
                    return Enumerable.Empty<string>();

                // A second query by the found id, on the same context, loads that file's
                // instances.
                return (await db.ConfigurationFiles_GetConfigurationFileAsync(configFile.ConfigurationFile_Id, false).ConfigureAwait(false))
                    .ConfigurationFileInstances_Extended
                    .Select(i => i.Instance_Name);
            }
        }
    }
}
