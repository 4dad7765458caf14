/*
 * Suggests distinct stage names from one named pipeline when it can be found, otherwise from every
 * pipeline in scope.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility
{
    internal sealed class PipelineStageSuggestionProvider : ISuggestionProvider
    {
        public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
        {
            var applicationName = (string)config["ApplicationName"];
            var pipelineName = (string)config["PipelineName"];

            IEnumerable<Pipelines.PipelineStage> stages = null;

            // The exact pipeline is looked up only when both names are set; a null Pipeline leaves
            // stages null.
            if (applicationName != null && pipelineName != null)
            {
                stages = Pipelines.PipelineCache.GetPipeline(new ApplicationId(applicationName), pipelineName).Pipeline?.Stages;
            }

            // Uses the same scope rule as PipelineNameSuggestionProvider and flattens the stages
            // of all those pipelines.
            if (stages == null)
            {
                var pipelineLookup = applicationName == null ? Pipelines.PipelineCache.GetGlobalPipelines() : Pipelines.PipelineCache.GetPipelinesAccessibleToApplication(new ApplicationId(applicationName));
                stages = pipelineLookup.SelectMany(p => p.Pipeline.Stages);
            }

            // Distinct keeps one copy of a name shared by two pipelines, such as "Test"; the match
            // is case-sensitive.
            return Task.FromResult(        
                stages.Select(s => s.Name).Distinct()
            );
        }
    }
}
