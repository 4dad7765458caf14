/*
 * Suggests app-relative pipeline ids, scoped by the ApplicationName setting.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class PipelineNameSuggestionProvider : ISuggestionProvider
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var applicationName = (string)config["ApplicationName"];

            // Only a null name selects global pipelines; any other value, even an empty one,
            // becomes an ApplicationId whose accessible pipelines are listed.
            var pipelines = applicationName == null ? Pipelines.PipelineCache.GetGlobalPipelines() : Pipelines.PipelineCache.GetPipelinesAccessibleToApplication(new ApplicationId(applicationName));

            return Task.FromResult(
                pipelines.Select(p => p.ToAppRelativeId())
            );
        }
    }
}
