// Plain stand-in of the host server's pipelines (Privobex.BuildMaster.Pipelines): rows of the store's Pipelines table
// (Application_Id: null for a global pipeline, Name, Stages: [{ Name }]).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Pipelines
{
    public sealed partial class PipelineStage
    {
        public string Name { get; set; }
    }

    public sealed partial class Pipeline
    {
        public string Name { get; set; }
        public List<PipelineStage> Stages { get; set; } = new List<PipelineStage>();
    }

    /// <summary>A pipeline of an application or a global one; Pipeline is null when none has that name.</summary>
    public sealed partial class CachedPipeline
    {
        public int? ApplicationId { get; set; }
        public string Name { get; set; }
        public Pipeline Pipeline { get; set; }

        /// <summary>The name as an application refers to it: global pipelines as global::Name.</summary>
        public string ToAppRelativeId() => this.ApplicationId == null ? "global::" + this.Name : this.Name;
    }

    public static partial class PipelineCache
    {
        private static IEnumerable<CachedPipeline> All() => DB.Table("Pipelines").Cast<JObject>().Select(r =>
        {
            var pipeline = r.ToObject<Pipeline>();
            return new CachedPipeline { ApplicationId = (int?)r["Application_Id"], Name = pipeline.Name, Pipeline = pipeline };
        });

        public static IEnumerable<CachedPipeline> GetGlobalPipelines() => All().Where(p => p.ApplicationId == null);

        /// <summary>The application's own pipelines, then the global ones.</summary>
        public static IEnumerable<CachedPipeline> GetPipelinesAccessibleToApplication(ApplicationId application) =>
            All().Where(p => p.ApplicationId != null && p.ApplicationId == application.Id).Concat(GetGlobalPipelines());

        /// <summary>The pipeline the application reaches under that name (global::Name for a global one).</summary>
        public static CachedPipeline GetPipeline(ApplicationId application, string name)
        {
            bool global = name.StartsWith("global::", StringComparison.OrdinalIgnoreCase);
            string bare = global ? name.Substring("global::".Length) : name;
            return (global ? GetGlobalPipelines() : GetPipelinesAccessibleToApplication(application))
                .FirstOrDefault(p => string.Equals(p.Name, bare, StringComparison.OrdinalIgnoreCase))
                ?? new CachedPipeline { ApplicationId = application.Id, Name = bare };
        }
    }
}
