// Plain stand-in of the host server (Privobex.BuildMaster): the build and release API that legacy actions call, on the
// store's rows through the build model (a deployment completes as it is created).
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster
{
    public sealed partial class CreatedBuild
    {
        public string BuildNumber { get; set; }
        public IEnumerable<int> ExecutionIds { get; set; }
    }

    /// <summary>A pending promotion of a build, with the variables of its deployment.</summary>
    public sealed partial class BuildPromotion
    {
        public int BuildId { get; set; }
        public int PromotionId { get; set; }
        public Dictionary<string, string> Variables { get; set; }
    }

    /// <summary>A release of another application that references a deployable of the release in context.</summary>
    public sealed partial class DependentRelease
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string ReleaseNumber { get; set; }
        public string ReleaseName { get; set; }
        public Pipeline Pipeline { get; set; }
        public List<DependentReleaseBuild> Builds { get; set; }
    }

    public sealed partial class DependentReleaseBuild
    {
        public string BuildNumber { get; set; }
        /// <summary>The last stage the build was deployed to (a stage of the release's Pipeline), or null.</summary>
        public PipelineStage LatestPipelineStage { get; set; }
    }

    public static partial class API
    {
        public static partial class Builds
        {
            /// <summary>Creates a build of the release and deploys it to the first stage of its pipeline.</summary>
            public static CreatedBuild CreateAndPromoteBuild(int applicationId, string releaseNumber, Dictionary<string, string> variables = null)
            {
                var build = BuildModel.CreateBuildAsync(applicationId, releaseNumber, null, null, null, null).GetAwaiter().GetResult();
                var stage = build.Pipeline.Stages.FirstOrDefault() ?? throw new InvalidOperationException($"Pipeline \"{build.Pipeline.Name}\" has no stages.");
                var promotion = PromoteBuild(applicationId, releaseNumber, build.Build.Build_Number, stage.Name, null, false, variables);
                return new CreatedBuild { BuildNumber = build.Build.Build_Number, ExecutionIds = CreateExecutionsForStagePromotion(promotion, stage).ToList() };
            }

            /// <summary>Adds a pending promotion of the build to the stage (past the pipeline's checks when forced).</summary>
            public static BuildPromotion PromoteBuild(int applicationId, string releaseNumber, string buildNumber, string stageName, string comments, bool force, Dictionary<string, string> variables = null)
            {
                var build = new BuildModel(DB.Builds_GetBuild(applicationId, releaseNumber, buildNumber)?.Build_Id ?? throw new ArgumentException($"No build {buildNumber} of release {releaseNumber}."));
                return new BuildPromotion { BuildId = build.BuildId, PromotionId = build.PromoteBuildAsync(stageName, comments, force).GetAwaiter().GetResult(), Variables = variables };
            }

            /// <summary>Deploys the promotion to the stage: one execution.</summary>
            public static IEnumerable<int> CreateExecutionsForStagePromotion(BuildPromotion promotion, PipelineStage stage) =>
                new[] { new BuildModel(promotion.BuildId).DeployBuildAsync(promotion.PromotionId, promotion.Variables).GetAwaiter().GetResult() };
        }

        public static partial class Releases
        {
            public static string CreateRelease(int applicationId, int pipelineId, string releaseNumber, IEnumerable<ReleaseDeployable> deployables, string releaseName = null) =>
                CreateRelease(applicationId, Pipeline.CreateFromId(pipelineId).Name, releaseNumber, releaseName, deployables, null);

            /// <summary>The active releases of other applications that reference a deployable of this release, with their active builds.</summary>
            public static List<DependentRelease> GetDependentReleases(int? applicationId, string releaseNumber) => DB.Releases_GetReleaseDeployables(null, null)
                .Where(d => d.Referenced_Application_Id == applicationId && string.Equals(d.Referenced_Release_Number, releaseNumber, StringComparison.OrdinalIgnoreCase) && d.Application_Id != applicationId)
                .Select(d => d.Release_Id).Distinct()
                .Select(id => DB.Releases_GetReleaseSlimById(id))
                .Where(r => r != null && r.ReleaseStatus_Name == Data.Domains.ReleaseStatus.Active)
                .Select(r =>
                {
                    var pipeline = r.Pipeline_Id == null ? null : Pipeline.CreateFromId(r.Pipeline_Id.Value);
                    return new DependentRelease
                    {
                        ApplicationId = r.Application_Id,
                        ApplicationName = r.Application_Name,
                        ReleaseNumber = r.Release_Number,
                        ReleaseName = r.Release_Name,
                        Pipeline = pipeline,
                        Builds = DB.Builds_GetBuilds(r.Application_Id, r.Release_Number, Data.Domains.BuildStatus.Active)
                            .Select(b => new DependentReleaseBuild { BuildNumber = b.Build_Number, LatestPipelineStage = pipeline?.Stages.TryGetStage(b.Furthest_PipelineStage_Name) })
                            .ToList()
                    };
                })
                .ToList();
        }
    }
}

namespace Privobex.BuildMaster.Pipelines
{
    public sealed partial class Pipeline
    {
        public static Pipeline CreateFromId(int pipelineId) => DB.Rows<Pipeline>("Pipelines").FirstOrDefault(p => p.Pipeline_Id == pipelineId) ?? throw new ArgumentException("No such pipeline: " + pipelineId);
    }
}
