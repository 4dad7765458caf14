/*
 * Promotes active builds of one application to a pipeline stage and starts a deployment for each
 * promotion, returning the new execution IDs. The override of CreateExecutionsAsync handles each
 * requested release in turn. It filters the active builds by build number and "from" stage, picks
 * a target stage, and skips builds already promoted there, blocked by a gate, or targeting
 * environments that do not exist. GetDescription builds a two-part summary from the raw
 * configuration strings, not from the typed properties. FailIfCannotPromote stores its value in
 * the inherited FailIfCannotCreate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    /// <summary>
    /// Scripts may still use the Deploy-Package alias, which is marked obsolete in favour of
    /// Deploy-Build.
    /// </summary>
    [ScriptAlias("Deploy-Build")]
    [ScriptAlias("Deploy-Package", Obsolete = true)]
    [DisplayName("Deploy Build")]
    [Description("Deploys a build in BuildMaster of an application, and optionally waits for it to complete.")]
    [Note("When all releases is specified, then a build in *each* release will be created.")]
    [Note("When \"from\" or \"to\" pipeline stages are specified, only packages that come from or are going to those stages in their pipeline will be deployed.")]
    [Tag("buildmaster")]
    [Tag("releases")]
    public sealed class PromoteBuildOperation : CreateOrDeployReleasePackageOperationBase
    {
        [Required]
        [ScriptAlias("Application")]
        [DisplayName("In application")]
        [SuggestableValue(typeof(ApplicationNameSuggestionProvider))]
        public override string TargetApplicationName { get; set; }

        [ScriptAlias("ReleaseNumber")]
        [DefaultValue("latest")]
        [DisplayName("For release number")]
        [Description("This may be a specific release number, \"latest\" or \"all\".")]
        public override string ReleaseNumber { get; set; }

        /// <summary>
        /// Matching against each build's number ignores case; when it is set and a release has no
        /// such active build, a warning is logged and that release is skipped.
        /// </summary>
        [ScriptAlias("BuildNumber")]
        [PlaceholderText("(all active builds)")]
        [DisplayName("Build number")]
        [Description("Select a specific build number. This may also be left blank to select all active builds.")]
        public string BuildNumber { get; set; }

        /// <summary>
        /// Compared case-insensitively with each build's furthest stage; a null or whitespace-only
        /// value turns the filter off.
        /// </summary>
        [Category("Pipeline Filter")]
        [ScriptAlias("From")]
        [DisplayName("From stage")]
        [SuggestableValue(typeof(PipelineStageSuggestionProvider))]
        public string FromPipelineStage { get; set; }

        /// <summary>
        /// When this is blank, each build targets the stage right after its furthest stage;
        /// otherwise every build targets this named stage.
        /// </summary>
        [Category("Pipeline Filter")]
        [ScriptAlias("To")]
        [DisplayName("To stage")]
        [SuggestableValue(typeof(PipelineStageSuggestionProvider))]
        public string ToPipelineStage { get; set; }

        /// <summary>
        /// When set, the CanPromote check is skipped and the flag is also passed to
        /// PromoteBuildAsync.
        /// </summary>
        [Category("Execution")]
        [ScriptAlias("Force")]
        [DisplayName("Force past gate")]
        public override bool Force { get; set; }
        [Category("Execution")]
        [ScriptAlias("Wait")]
        [DefaultValue(true)]
        [DisplayName("Wait for deployments")]
        public override bool WaitUntilExecutionCompletes { get; set; } = true;

        /// <summary>
        /// Has no storage of its own and reads and writes the inherited FailIfCannotCreate. It also
        /// decides whether a missing environment is logged as an error or a warning.
        /// </summary>
        [Category("Execution")]
        [ScriptAlias("FailIfCannotDeploy")]
        [DisplayName("Fail if nothing is deployed")]
        public bool FailIfCannotPromote
        {
            get => this.FailIfCannotCreate;
            set => this.FailIfCannotCreate = value;
        }

        protected override async Task<int[]> CreateExecutionsAsync(Data.Tables.Applications_Extended application, string[] releaseNumbers)
        {
            // Collects IDs across all releases; the array is empty when no build was promoted.
            var executionIds = new List<int>();

            foreach (var releaseNumber in releaseNumbers)
            {
                var builds = DB.Builds_GetBuilds(application.Application_Id, releaseNumber, Data.Domains.BuildStatus.Active);
                // Only null or empty counts as unset here, whereas the stage filters below use
                // IsNullOrWhiteSpace.
                if (!string.IsNullOrEmpty(this.BuildNumber))
                {
                    builds = builds.Where(b => string.Equals(b.Build_Number, this.BuildNumber, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (builds.Count == 0)
                    {
                        this.LogWarning($"{application.Application_Name} {releaseNumber} has no active build {this.BuildNumber}");
                        continue;
                    }
                }

                // Reached with an empty list only when no build number was given, so a release
                // with no active builds gets a debug message rather than a warning.
                if (builds.Count == 0)
                {
                    this.LogDebug($"{application.Application_Name} {releaseNumber} has no active builds; nothing to do for this release.");
                    continue;
                }

                foreach (var build in builds)
                {
                    PipelineStage targetStage;
                    // Example: with From "Testing", a build whose furthest stage is "Integration"
                    // is skipped, while one whose furthest stage is "testing" passes.
                    if (!string.IsNullOrWhiteSpace(this.FromPipelineStage) && !string.Equals(this.FromPipelineStage, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                    {
                        this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number}'s furthest stage is not \"{this.FromPipelineStage}\"; skipping this build...");
                        continue;
                    }

                    // A null ID means no pipeline ID could be formed from the build's pipeline
                    // name, so the build cannot be promoted.
                    var pipelineId = RaftItemId.TryParse(RaftItemType.Pipelines, (ApplicationId)build.Application_Id, build.Pipeline_Name);
                    if (pipelineId == null)
                    {
                        this.LogWarning($"{application.Application_Name} {releaseNumber} build {build.Build_Number} does not have a pipeline.");
                        continue;
                    }

                    var load = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                    var pipeline = load.Pipeline;

                    if (string.IsNullOrWhiteSpace(this.ToPipelineStage))
                    {
                        // Example: with stages [Integration, Testing, Production] and furthest
                        // stage Testing, index is 1 and 2 < 3, so Production is chosen. With
                        // furthest stage Production, index is 2 and 3 >= 3, so the build is
                        // skipped. If IndexOf gave -1, index + 1 would be 0 and the first stage
                        // would be chosen.
                        int index = pipeline.Stages.IndexOf(build.Furthest_PipelineStage_Name);
                        if (index + 1 >= pipeline.Stages.Count)
                        {
                            this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} has already been promoted to the furthest pipeline stage; skipping this build...");
                            continue;
                        }

                        targetStage = pipeline.Stages[index + 1];
                    }
                    else
                    {
                        // An explicit target is used wherever it sits in the pipeline; only a
                        // stage that cannot be found causes a skip.
                        targetStage = pipeline.Stages.TryGetStage(this.ToPipelineStage);
                        if (targetStage == null)
                        {
                            this.LogDebug($"Pipeline for {application.Application_Name} {releaseNumber} build {build.Build_Number} does not have a \"{this.ToPipelineStage}\" stage; skipping build...");
                            continue;
                        }
                    }

                    // Existing promotions for this build are read so that rerunning the operation
                    // does not promote a build to the same stage twice; stage names are compared
                    // ignoring case.
                    var promotions = await new DB.Context(false).Builds_GetPromotionsAsync(build.Application_Id, build.Release_Number, build.Build_Number);
                    if (promotions.Any(p => string.Equals(p.PipelineStage_Name, targetStage.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} has already been promoted to \"{targetStage.Name}\" stage; skipping build...");
                        continue;
                    }

                    var buildModel = new DataModels.BuildModel(build);
                    // The reason returned by the gate check is logged at information level, and
                    // the build is skipped without failing the operation.
                    if (!this.Force && !buildModel.CanPromote(targetStage.Name, out var reason))
                    {
                        this.LogInformation($"Cannot promote {application.Application_Name} {releaseNumber} build {build.Build_Number} to {targetStage.Name}: {reason}");
                        continue;
                    }

                    this.LogInformation($"Promoting {application.Application_Name} {releaseNumber} build {build.Build_Number} to {targetStage.Name}...");
                    // The environment names are reloaded for each build that reaches this point
                    // and are held in a set that ignores case.
                    var environments = new HashSet<string>((await new DB.Context(false).Environments_GetEnvironmentsAsync()).Select(e => e.Environment_Name), StringComparer.OrdinalIgnoreCase);
                    bool missingEnvironment = false;
                    // Targets with no environment name are not checked.
                    foreach (var target in targetStage.Targets.Where(t => !string.IsNullOrEmpty(t.EnvironmentName)))
                    {
                        // A missing environment is logged, and after all targets are checked the
                        // build is skipped.
                        if (!environments.Contains(target.EnvironmentName))
                        {
                            // The message names the build's own application and release fields,
                            // not the loop variables used elsewhere.
                            this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Warning, $"Cannot promote {build.Application_Name} {build.Release_Number} build {build.Build_Number} because the environment \"{target.EnvironmentName}\" targeted does not exist.");
                            missingEnvironment = true;
                        }
                    }
                    if (missingEnvironment)
                        continue;

                    // Promotion must come first, because the deployment is created from the
                    // promotion ID it returns.
                    int promotionId = await buildModel.PromoteBuildAsync(targetStage.Name, null, this.Force);
                    this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} promoted (promotion ID={promotionId}).");
                    int executionId = await buildModel.DeployBuildAsync(promotionId);
                    this.LogDebug($"Created execution #{executionId}.");
                    executionIds.Add(executionId);
                }
            }
            // Builds that were skipped add nothing, so the count may be lower than the number of
            // active builds.
            return executionIds.ToArray();
        }
        /// <summary>
        /// Values are read as strings keyed by property name. Force and Wait count only when the
        /// text equals "True", ignoring case. Example: Force "true", BuildNumber "12", application
        /// "App", release "latest" gives "Force build number 12 in App latest".
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var buildDesc = new RichDescription();
            if (bool.TrueString.Equals((string)config["Force"], StringComparison.OrdinalIgnoreCase))
            {
                buildDesc.AppendContent(new Hilite("Force"), " build ");
            }
            else
            {
                buildDesc.AppendContent("Deploy build ");
            }

            if (!string.IsNullOrEmpty((string)config["BuildNumber"]))
            {
                buildDesc.AppendContent("number ", new Hilite((string)config["BuildNumber"]), " ");
            }
            buildDesc.AppendContent("in ", new ApplicationHilite((string)config["TargetApplicationName"]), " ", new Hilite((string)config["ReleaseNumber"]));

            // The second part holds the pipeline filter and the wait flag; it stays empty when
            // none of them is set.
            var pipelineDesc = new RichDescription();
            if (!string.IsNullOrEmpty((string)config["FromPipelineStage"]))
            {
                pipelineDesc.AppendContent("from ", new Hilite((string)config["FromPipelineStage"]));
            }

            if (!string.IsNullOrEmpty((string)config["ToPipelineStage"]))
            {
                pipelineDesc.AppendContent("to ", new Hilite((string)config["ToPipelineStage"]));
            }

            // Any value other than a case-insensitive "True", including a missing one, leaves out
            // the wait phrase.
            if (bool.TrueString.Equals((string)config["WaitUntilExecutionCompletes"], StringComparison.OrdinalIgnoreCase))
            {
                pipelineDesc.AppendContent(" and wait until complete");
            }

            return new ExtendedRichDescription(buildDesc, pipelineDesc);
        }

    }
}
