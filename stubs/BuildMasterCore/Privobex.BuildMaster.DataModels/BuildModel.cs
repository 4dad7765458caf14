// Plain stand-in of the host server's build model (Privobex.BuildMaster.DataModels): creates, promotes and deploys builds
// on the store's rows. A deployment is an execution that completes as it is created (Normal); plans are not run.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.ExecutionEngine.Executer;
using Privobex.UPack;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>A yes or no with the reason of a no.</summary>
    public readonly partial struct AnnotatedBool
    {
        private AnnotatedBool(bool value, string failureReason)
        {
            this.Value = value;
            this.FailureReason = failureReason;
        }

        public bool Value { get; }
        public string FailureReason { get; }

        public static AnnotatedBool False(string reason) => new(false, reason);
        public static implicit operator bool(AnnotatedBool b) => b.Value;
        public static implicit operator AnnotatedBool(bool value) => new(value, null);
    }

    public sealed partial class BuildModel
    {
        public BuildModel(Builds_Extended build) => this.Build = build;
        public BuildModel(int buildId) : this(DB.WithNames(DB.Builds_GetBuilds().Where(b => b.Build_Id == buildId)).FirstOrDefault() ?? throw new ArgumentException("No such build: " + buildId)) { }

        public Builds_Extended Build { get; }
        public int BuildId => this.Build.Build_Id;
        public Pipeline Pipeline => PipelineCache.GetPipeline(this.Build.Application_Id, this.Build.Pipeline_Name).Pipeline
            ?? throw new InvalidOperationException($"Pipeline \"{this.Build.Pipeline_Name}\" of build {this.Build.Build_Number} was not found.");

        /// <summary>Adds an active build to the release (or, with no release number, to the application with the given pipeline),
        /// numbered after the release's last build.</summary>
        public static Task<BuildModel> CreateBuildAsync(int applicationId, string releaseNumber, string buildNumber, string pipelineName, string a, string b)
        {
            var release = releaseNumber == null ? null : DB.Releases_GetReleaseSlim(applicationId, releaseNumber) ?? throw new ArgumentException($"No release {releaseNumber} in application {applicationId}.");
            string pipeline = release?.Pipeline_Name ?? pipelineName;
            if (!PipelineCache.GetPipeline(applicationId, pipeline).Exists)
                throw new InvalidOperationException($"Pipeline \"{pipeline}\" was not found.");

            var builds = DB.Builds_GetBuilds(applicationId, null, null).Where(x => x.Release_Id == (release?.Release_Id ?? 0)).ToList();
            int id = DB.Insert("Builds", "Build_Id", DB.Compact(new
            {
                Application_Id = applicationId,
                Release_Id = release?.Release_Id,
                Build_Number = buildNumber ?? (builds.Select(x => int.TryParse(x.Build_Number, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(),
                Build_Sequence = builds.Select(x => x.Build_Sequence).DefaultIfEmpty(0).Max() + 1,
                BuildStatus_Name = BuildStatus.Active,
                Pipeline_Name = pipeline,
            }));
            return Task.FromResult(new BuildModel(id));
        }

        /// <summary>Whether the build may go to the stage: it is active and has been deployed to the stage before it.</summary>
        public Task<AnnotatedBool> CanPromoteAsync(string stageName)
        {
            var stages = this.Pipeline.Stages;
            int index = stages.IndexOf(stageName);
            if (index < 0)
                return Task.FromResult(AnnotatedBool.False($"Pipeline \"{this.Pipeline.Name}\" has no stage \"{stageName}\"."));
            if (!string.Equals(this.Build.BuildStatus_Name, BuildStatus.Active, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AnnotatedBool.False($"The build is {this.Build.BuildStatus_Name}."));
            if (index > 0 && !DB.Builds_GetPromotions(this.BuildId).Any(p => string.Equals(p.PipelineStage_Name, stages[index - 1].Name, StringComparison.OrdinalIgnoreCase) && p.PromotionStatus_Name == PromotionStatus.Completed))
                return Task.FromResult(AnnotatedBool.False($"The build has not been deployed to {stages[index - 1].Name}."));
            return Task.FromResult<AnnotatedBool>(true);
        }

        /// <summary>Adds a pending promotion to the stage (past the checks of CanPromoteAsync when forced); gives its id.</summary>
        public async Task<int> PromoteBuildAsync(string stageName, string comments = null, bool force = false)
        {
            var canPromote = await this.CanPromoteAsync(stageName).ConfigureAwait(false);
            var stage = this.Pipeline.Stages.TryGetStage(stageName);
            if (stage == null || (!force && !canPromote))
                throw new InvalidOperationException(canPromote.FailureReason ?? $"No stage \"{stageName}\".");
            return DB.Insert("BuildPromotions", "BuildPromotion_Id", DB.Compact(new
            {
                Build_Id = this.BuildId,
                PipelineStage_Name = stage.Name,
                PromotionStatus_Name = PromotionStatus.Pending,
                Comments_Text = comments,
            }));
        }

        /// <summary>Deploys the promotion: adds its execution (with the variables as ExecutionVariables rows), which completes
        /// at once and completes the promotion; gives the execution's id.</summary>
        public Task<int> DeployBuildAsync(int promotionId, Dictionary<string, string> additionalVariableOverrides = null)
        {
            var promotion = DB.Table("BuildPromotions").FirstOrDefault(p => (int?)p["BuildPromotion_Id"] == promotionId && (int?)p["Build_Id"] == this.BuildId)
                ?? throw new ArgumentException($"Build {this.Build.Build_Number} has no promotion {promotionId}.");
            string stage = (string)promotion["PipelineStage_Name"];
            int executionId = DB.Insert("Executions", "Execution_Id", new
            {
                Build_Id = this.BuildId,
                this.Build.Pipeline_Name,
                PipelineStage_Name = stage,
                ExecutionStatus_Name = "Normal",
                ExecutionStatus_Code = ExecutionStatus.Normal,
            });
            DB.Table("PipelineStageDeploymentExecutions").Add(DB.Compact(new
            {
                Execution_Id = executionId,
                Build_Id = this.BuildId,
                PipelineStage_Name = stage,
                this.Build.Application_Name,
                this.Build.Release_Number,
                this.Build.Build_Number,
                ExecutionStatus_Code = ExecutionStatus.Normal,
            }));
            foreach (var v in additionalVariableOverrides ?? new Dictionary<string, string>())
                DB.Table("ExecutionVariables").Add(JObject.FromObject(new { Execution_Id = executionId, Variable_Name = v.Key, Variable_Value = v.Value }));
            promotion["PromotionStatus_Name"] = PromotionStatus.Completed;
            return Task.FromResult(executionId);
        }

        /// <summary>Adds the package, in that version (or its latest one) of the source's PackageVersions rows, to the build.</summary>
        public Task<int> AttachPackageAsync(string packageSource, string packageName, string version, int? executionId)
        {
            var versions = DB.Rows<PackageVersions>("PackageVersions")
                .Where(v => string.Equals(v.PackageSource_Name, packageSource, StringComparison.OrdinalIgnoreCase) && string.Equals(v.Package_Name, packageName, StringComparison.OrdinalIgnoreCase));
            var match = version == null
                ? versions.OrderByDescending(v => { var u = UniversalPackageVersion.Parse(v.Version_Text); return (u.Major, u.Minor, u.Patch, u.Prerelease == null); }).FirstOrDefault()
                : versions.FirstOrDefault(v => string.Equals(v.Version_Text, version, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ExecutionFailureException($"Package {packageName} {version ?? "(latest)"} was not found in package source {packageSource}.");
            return Task.FromResult(DB.Packages_CreatePackage(match.Package_Name, packageSource, match.Version_Text, this.BuildId, executionId, null, "BuildMaster", null));
        }
    }
}
