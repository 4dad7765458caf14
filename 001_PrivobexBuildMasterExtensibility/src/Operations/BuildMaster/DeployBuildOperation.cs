/*
 * Promotes and deploys the active builds of an application for each release number the base class
 * passes in, and returns the IDs of the executions it starts. For each release,
 * CreateExecutionsAsync reads the active builds, optionally narrows them to one build number, and
 * then works through each build in turn. It applies the From filter, picks a target stage and
 * skips builds already promoted there. Unless Force is set it also skips builds that fail the
 * promotion check, and it skips any build whose target stage names a missing environment. The rest
 * are promoted and deployed with the given variables. FailIfCannotPromote shares its storage with
 * the base class's FailIfCannotCreate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    [ScriptAlias("Deploy-Build")]
    [ScriptAlias("Deploy-Package", Obsolete = true)]
    [DisplayName("Deploy Build")]
    [Description("Deploys a build in BuildMaster of an application, and optionally waits for it to complete.")]
    [Note("When all releases is specified, then a build in *each* release will be created.")]
    [Note("When \"from\" or \"to\" pipeline stages are specified, only packages that come from or are going to those stages in their pipeline will be deployed.")]
    [Tag("buildmaster")]
    [Tag("releases")]
    public sealed class DeployBuildOperation : CreateOrDeployReleasePackageOperationBase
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

        [ScriptAlias("BuildNumber")]
        [PlaceholderText("(all active builds)")]
        [DisplayName("Build number")]
        [Description("Select a specific build number. This may also be left blank to select all active builds.")]
        public string BuildNumber { get; set; }

        [ScriptAlias("Variables")]
        [DisplayName("Deployment variables")]
        [FieldEditMode(FieldEditMode.Multiline)]
        [PlaceholderText("%(var1: 1000, var2: $GarvoliaFsServer, ...)")]
        public IDictionary<string, RuntimeValue> DeploymentVariables { get; set; }

        [Category("Pipeline Filter")]
        [ScriptAlias("From")]
        [DisplayName("From stage")]
        [SuggestableValue(typeof(PipelineStageSuggestionProvider))]
        public string FromPipelineStage { get; set; }

        [Category("Pipeline Filter")]
        [ScriptAlias("To")]
        [DisplayName("To stage")]
        [SuggestableValue(typeof(PipelineStageSuggestionProvider))]
        public string ToPipelineStage { get; set; }

        [Category("Execution")]
        [ScriptAlias("Force")]
        [DisplayName("Force past gate")]
        public override bool Force { get; set; }

        [Category("Execution")]
        [ScriptAlias("FailIfCannotDeploy")]
        [DisplayName("Fail if nothing is deployed")]
        public bool FailIfCannotPromote
        {
            // This is an alias over the base property, so setting either name sets both; here it
            // also raises missing-environment messages from information to warning.
            get => this.FailIfCannotCreate;
            set => this.FailIfCannotCreate = value;
        }

        [Category("Execution")]
        [ScriptAlias("Wait")]
        [DefaultValue(true)]
        [DisplayName("Wait for deployments")]
        public override bool WaitUntilExecutionCompletes { get; set; } = true;

        /// <summary>
        /// Releases and builds are handled one at a time, so executions are created and listed in
        /// release order, then build order.
        /// </summary>
        protected override async Task<int[]> CreateExecutionsAsync(Data.Tables.Applications_Extended application, string[] releaseNumbers)
        {
            var executionIds = new List<int>();

            foreach (var release in releaseNumbers)
            {
                // Only builds with status "Active" are considered, and they are fetched separately
                // for each release number.
                var builds = Data.DB.Builds_GetBuilds(application.Application_Id, release, "Active");
                if (!string.IsNullOrEmpty(this.BuildNumber))
                {
                    // The build number is matched case-insensitively; when nothing matches, a
                    // warning is logged and the loop moves on to the next release.
                    builds = builds
                        .Where(b => string.Equals(b.Build_Number, this.BuildNumber, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (builds.Count == 0) {
                        this.LogWarning($"{application.Application_Name} {release} has no active build {this.BuildNumber}");
                        continue;
                    }
                }

                // Without a build-number filter, a release with no active builds is only logged at
                // debug level.
                if (builds.Count == 0)
                    this.LogDebug(application.Application_Name + " " + release + " has no active builds; nothing to do for this release.");

                foreach (var build in builds)
                {
                    // A blank From stage turns this filter off; otherwise the build's furthest
                    // stage must equal it, ignoring case.
                    if (!string.IsNullOrWhiteSpace(this.FromPipelineStage) && !string.Equals(this.FromPipelineStage, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                    {
                        this.LogDebug($"{application.Application_Name} {release} build {build.Build_Number}'s furthest stage is not \"{this.FromPipelineStage}\"; skipping this build...");
                        continue;
                    }

                    // A build whose pipeline ID cannot be parsed is skipped with a warning rather
                    // than failing the whole operation.
                    var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, build.Application_Id, build.Pipeline_Name);
                    if (pipelineId == null)
                    {
                        this.LogWarning($"{application.Application_Name} {release} build {build.Build_Number} does not have a pipeline.");
                        continue;
                    }

                    var pipeline = await Pipelines.Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                    var pipelineDefinition = pipeline.Pipeline;

                    Pipelines.PipelineStage targetStage;
                    if (string.IsNullOrWhiteSpace(this.ToPipelineStage))
                    {
                        // The default target is the stage right after the furthest one reached.
                        // For example, with stages Integration, Testing and Production, a build at
                        // Testing (index 1) targets index 2, Production, and a build at Production
                        // (index 2) gives 3 >= 3 and is skipped.
                        var furthestIndex = pipelineDefinition.Stages.IndexOf(build.Furthest_PipelineStage_Name);
                        if (furthestIndex + 1 >= pipelineDefinition.Stages.Count)
                        {
                            this.LogDebug($"{application.Application_Name} {release} build {build.Build_Number} has already been promoted to the furthest pipeline stage; skipping this build...");
                            continue;
                        }

                        targetStage = pipelineDefinition.Stages[furthestIndex + 1];
                    }
                    else
                    {
                        // A named To stage that the pipeline lacks skips the build. The stage is
                        // not checked against the build's current position, so it may come before
                        // or after it.
                        targetStage = pipelineDefinition.Stages.TryGetStage(this.ToPipelineStage);
                        if (targetStage == null)
                        {
                            this.LogDebug($"Pipeline for {application.Application_Name} {release} build {build.Build_Number} does not have a \"{this.ToPipelineStage}\" stage; skipping build...");
                            continue;
                        }
                    }

                    // Stage names are compared case-insensitively, so any earlier promotion to the
                    // target stage skips the build.
                    if ((await Data.DB.Builds_GetPromotionsAsync(build.Build_Id))
                        .Any(p => string.Equals(p.PipelineStage_Name, targetStage.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"{application.Application_Name} {release} build {build.Build_Number} has already been promoted to \"{targetStage.Name}\" stage; skipping build...");
                        continue;
                    }

                    var buildModel = new DataModels.BuildModel(build);
                    // Force skips the gate check here and is also passed on to PromoteBuildAsync.
                    if (!this.Force)
                    {
                        DataModels.AnnotatedBool canPromote = await buildModel.CanPromoteAsync(targetStage.Name);
                        if (!canPromote)
                        {
                            this.LogInformation($"Cannot promote {application.Application_Name} {release} build {build.Build_Number} to {targetStage.Name}: {canPromote.FailureReason}");
                            continue;
                        }
                    }

                    this.LogInformation($"Promoting {application.Application_Name} {release} build {build.Build_Number} to {targetStage.Name}...");

                    // A missing target environment is logged, as a warning when
                    // FailIfCannotPromote is set and as information otherwise, and the build is
                    // skipped.
                    var environments = (await Data.DB.Environments_GetEnvironmentsAsync()).Select(e => e.Environment_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Every targeted environment is checked before the build is skipped, so each
                    // missing one gets its own message.
                    bool missingEnvironment = false;
                    foreach (var environmentTarget in targetStage.Targets.Where(t => !string.IsNullOrEmpty(t.EnvironmentName)))
                    {
                        if (!environments.Contains(environmentTarget.EnvironmentName))
                        {
                            LogSink.Log(this, this.FailIfCannotPromote ? Diagnostics.MessageLevel.Warning : Diagnostics.MessageLevel.Information, $"Cannot promote {build.Application_Name} {build.Release_Number} build {build.Build_Number} because the environment \"{environmentTarget.EnvironmentName}\" targeted does not exist.");
                            missingEnvironment = true;
                        }
                    }
                    if (missingEnvironment)
                        continue;

                    // Promotion must come first, because the deployment is created from the
                    // promotion ID it returns.
                    var promotionId = await buildModel.PromoteBuildAsync(targetStage.Name, force: this.Force);
                    this.LogDebug($"{application.Application_Name} {release} build {build.Build_Number} promoted (promotion ID={promotionId}).");

                    Dictionary<string, string> deploymentVariables = null;
                    if (this.DeploymentVariables != null)
                    {
                        // Values are converted to their string form, and keys become
                        // case-insensitive; keys that differ only in case make ToDictionary throw.
                        deploymentVariables = this.DeploymentVariables.ToDictionary(v => v.Key, v => ProcessedString.FromRuntimeValue(v.Value).ToString(), StringComparer.OrdinalIgnoreCase);
                    }

                    var executionId = await buildModel.DeployBuildAsync(promotionId, deploymentVariables);

                    this.LogDebug($"Created execution #{executionId}.");
                    executionIds.Add(executionId);
                }
            }

            // If no build qualified, the array is empty.
            return executionIds.ToArray();
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var mainDescription = new RichDescription();
            // Flags are stored as text in the configuration, so they are compared to "True" while
            // ignoring case.
            if (bool.TrueString.Equals((string)config["Force"], StringComparison.OrdinalIgnoreCase))
                mainDescription.AppendContent(new Hilite("Force"), " build ");
            else
                mainDescription.AppendContent("Deploy build ");

            if (!string.IsNullOrEmpty((string)config["BuildNumber"]))
                mainDescription.AppendContent("number ", new Hilite((string)config["BuildNumber"]), " ");

            mainDescription.AppendContent("in ", new ApplicationHilite((string)config["TargetApplicationName"]), " ", new Hilite((string)config["ReleaseNumber"]));

            var subDescription = new RichDescription();
            if (!string.IsNullOrEmpty((string)config["FromPipelineStage"]))
                subDescription.AppendContent("from ", new Hilite((string)config["FromPipelineStage"]));
            if (!string.IsNullOrEmpty((string)config["ToPipelineStage"]))
                subDescription.AppendContent("to ", new Hilite((string)config["ToPipelineStage"]));
            // The wait note appears only when the configured text equals "True"; values left at
            // their default may not show up here.
            if (bool.TrueString.Equals((string)config["WaitUntilExecutionCompletes"], StringComparison.OrdinalIgnoreCase))
                subDescription.AppendContent(" and wait until complete");
            return new ExtendedRichDescription(mainDescription, subDescription);
        }
    }
}
