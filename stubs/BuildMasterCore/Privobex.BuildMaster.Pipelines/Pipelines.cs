// Plain stand-in of the host's pipelines (Privobex.BuildMaster.Pipelines): rows of the store's Pipelines table
// (Pipeline_Id; Application_Id, null for global; Pipeline_Name; Stages: [{Name, Targets: [{EnvironmentName}]}]).
// An application sees its own pipelines and the global ones; "global::Name" names a global one.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Pipelines
{
    public sealed partial class PipelineStageTarget
    {
        public string EnvironmentName { get; set; }
    }

    public sealed partial class PipelineStage
    {
        public string Name { get; set; }
        public PipelineStageTarget[] Targets { get; set; } = new PipelineStageTarget[0];
    }

    /// <summary>The stages of a pipeline in order; names are compared ignoring case.</summary>
    public sealed partial class PipelineStageList : List<PipelineStage>
    {
        public int IndexOf(string name) => this.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public PipelineStage TryGetStage(string name) => this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class Pipeline
    {
        public int Pipeline_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Pipeline_Name { get; set; }
        public PipelineStageList Stages { get; set; } = new();

        public string Name => this.Pipeline_Name;

        /// <summary>The pipeline of that id; a pipeline that does not exist fails.</summary>
        public static Task<PipelineLoadResult> LoadFromRaftAsync(RaftItemId id)
        {
            var info = PipelineCache.GetPipeline(new ApplicationId(id.ApplicationId ?? 0), id.ToString());
            return Task.FromResult(new PipelineLoadResult { Pipeline = info.Pipeline ?? throw new InvalidOperationException($"Pipeline \"{id}\" was not found.") });
        }
    }

    public sealed partial class PipelineLoadResult
    {
        public Pipeline Pipeline { get; set; }
    }

    /// <summary>A pipeline looked up by name; Exists is false when there is none.</summary>
    public sealed partial class PipelineInfo
    {
        public Pipeline Pipeline { get; set; }
        public bool Exists => this.Pipeline != null;
        public string ToAppRelativeId() => (this.Pipeline.Application_Id == null ? "global::" : string.Empty) + this.Pipeline.Name;
    }

    public static partial class PipelineCache
    {
        private static IEnumerable<Pipeline> All() => DB.Rows<Pipeline>("Pipelines");

        public static PipelineInfo GetPipeline(int applicationId, string name) => GetPipeline(new ApplicationId(applicationId), name);

        /// <summary>The application's own pipeline of that name, else the global one.</summary>
        public static PipelineInfo GetPipeline(ApplicationId applicationId, string name)
        {
            var id = RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, name);
            return new PipelineInfo
            {
                Pipeline = id == null ? null : All().Where(p => string.Equals(p.Name, id.ItemName, StringComparison.OrdinalIgnoreCase) && (p.Application_Id == null || p.Application_Id == id.ApplicationId))
                    .OrderBy(p => p.Application_Id == null).FirstOrDefault(),
            };
        }

        public static IEnumerable<PipelineInfo> GetGlobalPipelines() => All().Where(p => p.Application_Id == null).Select(p => new PipelineInfo { Pipeline = p });
        public static IEnumerable<PipelineInfo> GetPipelinesAccessibleToApplication(ApplicationId applicationId) =>
            All().Where(p => p.Application_Id == null || p.Application_Id == applicationId.Id).Select(p => new PipelineInfo { Pipeline = p });
    }
}
