/*
 * Deploys builds of an application by promoting each qualifying active build to a pipeline stage
 * and starting the executions for that promotion. CreateExecutions receives the application and a
 * set of release numbers and walks every active build of each release. It drops a build when the
 * From filter, a missing pipeline, the target-stage choice, an existing promotion, a failed
 * promotion check or a missing target environment rules it out, and it promotes the rest in order.
 * The execution IDs from every promotion are gathered into one array. GetDescription builds the
 * displayed summary straight from the raw configuration strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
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
    public sealed class DeployReleasePackageOperation : CreateOrDeployReleasePackageOperationBase
    {
        [Required]
        [DisplayName("In application")]
        [ScriptAlias("Application")]
        [SuggestableValue(typeof(ApplicationNameSuggestionProvider))]
        public override string TargetApplicationName { get; set; }

        [DisplayName("For release number")]
        [Description("This may be a specific release number, \"latest\" or \"all\".")]
        [ScriptAlias("ReleaseNumber")]
        [DefaultValue("latest")]
        public override string ReleaseNumber { get; set; }

        [Category("Pipeline Filter")]
        [DisplayName("From stage")]
        [ScriptAlias("From")]
        [SuggestableValue(typeof(PipelineNameSuggestionProvider))]
        public string FromPipelineStage { get; set; }

        [Category("Pipeline Filter")]
        [DisplayName("To stage")]
        [ScriptAlias("To")]
        [SuggestableValue(typeof(PipelineNameSuggestionProvider))]
        public string ToPipelineStage { get; set; }

        /// <summary>
        /// The default is true in both the attribute and the property initializer, so a freshly
        /// constructed operation and the editor's default agree.
        /// </summary>
        [Category("Execution")]
        [DisplayName("Wait for deployments")]
        [ScriptAlias("Wait")]
        [DefaultValue(true)]
        public override bool WaitUntilExecutionCompletes { get; set; } = true;
        [Category("Execution")]
        [DisplayName("Force past gate")]
        [ScriptAlias("Force")]
        public override bool Force { get; set; }
        /// <summary>
        /// Has no storage of its own: reads and writes go to the inherited FailIfCannotCreate, so
        /// setting either one changes both.
        /// </summary>
        [Category("Execution")]
        [DisplayName("Fail if nothing is deployed")]
        [ScriptAlias("FailIfCannotDeploy")]
        public bool FailIfCannotPromote
        {
            get { return this.FailIfCannotCreate; }
            set { this.FailIfCannotCreate = value; }
        }

        /// <summary>
        /// Returns the IDs of executions created across all releases and builds, in promotion
        /// order; when no build is promoted it returns an empty array rather than null.
        /// </summary>
        protected override int[] CreateExecutions(Applications_Extended application, string[] releaseNumbers)
        {
            var executionIds = new List<int>();

            foreach (var releaseNumber in releaseNumbers)
            {
                var builds = DB.Builds_GetBuilds(application.Application_Id, releaseNumber, Domains.BuildStatus.Active);
                // A release with no active builds adds nothing and the loop moves on to the next
                // release number.
                if (builds.Count == 0)
                {
                    this.LogDebug($"{application.Application_Name} {releaseNumber} has no active builds; nothing to do for this release.");
                    continue;
                }

                foreach (var build in builds)
                {
                    // A blank From filter lets every build through; otherwise the build's furthest
                    // stage must match it, ignoring case.
                    if (!string.IsNullOrWhiteSpace(this.FromPipelineStage) 
                        && !string.Equals(this.FromPipelineStage, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                    {
                        this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number}'s furthest stage is not \"{this.FromPipelineStage}\"; skipping this build...");
                        continue;
                    }

                    // A build with no pipeline is skipped with a warning, not a debug message,
                    // because it cannot be promoted anywhere.
                    if (build.Pipeline_Id == null)
                    {
                        this.LogWarning($"{application.Application_Name} {releaseNumber} build {build.Build_Number} does not have a pipeline.");
                        continue;
                    }

                    PipelineStage targetStage;
                    var buildPipeline = Pipeline.CreateFromId(build.Pipeline_Id.Value);
                    // With no To stage, the target is the stage right after the build's furthest
                    // stage. For example, in a three-stage pipeline a build whose furthest stage
                    // is at index 1 targets index 2. A build at index 2 gives 3 >= 3 and is
                    // skipped.
                    if (string.IsNullOrWhiteSpace(this.ToPipelineStage))
                    {
                        int index = buildPipeline.Stages.IndexOf(build.Furthest_PipelineStage_Name);
                        if ((index + 1) >= buildPipeline.Stages.Count)
                        {
                            this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} has already been promoted to the furthest pipeline stage; skipping this build...");
                            continue;
                        }
                        targetStage = buildPipeline.Stages[index + 1];
                    }
                    else
                    {
                        // A named To stage is looked up in this build's own pipeline. Builds whose
                        // pipeline lacks that stage are skipped, so one run can promote builds
                        // from different pipelines to a stage with the same name.
                        var nextStage = buildPipeline.Stages.TryGetStage(this.ToPipelineStage);
                        if (nextStage == null)
                        {
                            this.LogDebug($"Pipeline for {application.Application_Name} {releaseNumber} build {build.Build_Number} does not have a \"{this.ToPipelineStage}\" stage; skipping build...");
                            continue;
                        }
                        targetStage = nextStage;
                    }

                    // Existing promotions are compared with the target by stage name, ignoring
                    // case, so promoting the same build to the same stage again is avoided.
                    var promotions = DB.Builds_GetPromotions(build.Application_Id, build.Release_Number, build.Build_Number);

                    if (promotions.Any(p => string.Equals(p.PipelineStage_Name, targetStage.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} has already been promoted to \"{targetStage.Name}\" stage; skipping build...");
                        continue;
                    }

                    string message;
                    // Force is passed through so the check can allow promotion past a gate. A
                    // refusal is logged with its reason and only this build is skipped.
                    if (!Privobex.BuildMaster.API.Builds.CanPromoteBuild(application.Application_Id, build.Release_Number, build.Build_Number, targetStage.Name, this.Force, out message))
                    {
                        this.LogInformation($"Cannot promote {application.Application_Name} {releaseNumber} build {build.Build_Number} to {targetStage.Name}: {message}");
                        continue;
                    }

                    this.LogInformation($"Promoting {application.Application_Name} {releaseNumber} build {build.Build_Number} to {targetStage.Name}...");

                    // The environment lookup is reloaded for each build being promoted and keyed
                    // by name ignoring case. Two environments whose names differ only in case
                    // would make ToDictionary throw.
                    var environments = DB.Environments_GetEnvironments(null).ToDictionary(env => env.Environment_Name, env => env.Environment_Id, StringComparer.OrdinalIgnoreCase);

                    bool missingEnvironment = false;
                    // Only targets that name an environment are checked. The loop does not stop at
                    // the first miss, so every missing environment is reported before the build is
                    // skipped.
                    foreach (var target in targetStage.Targets.Where(t => !string.IsNullOrEmpty(t.EnvironmentName)))
                    {
                        if (!environments.ContainsKey(target.EnvironmentName))
                        {
                            // Whether the level is error or warning depends on
                            // FailIfCannotPromote. After all targets are checked, the build is
                            // skipped, so no promotion goes ahead.
                            this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Warning, $"Cannot promote {build.Application_Name} {build.Release_Number} build {build.Build_Number} because the environment \"{target.EnvironmentName}\" targeted does not exist.");
                            missingEnvironment = true;
                        }
                    }
                    if (missingEnvironment)
                        continue;

                    // The promotion must be recorded first because its ID is what
                    // CreateExecutionsForStagePromotion uses to create the executions for the
                    // target stage.
                    int promotionId = Privobex.BuildMaster.API.Builds.PromoteBuild(build.Application_Id, build.Release_Number, build.Build_Number, targetStage.Name, null, this.Force, null);
                    this.LogDebug($"{application.Application_Name} {releaseNumber} build {build.Build_Number} promoted (promotion ID={promotionId}).");

                    var createdExecutions = Privobex.BuildMaster.API.Builds.CreateExecutionsForStagePromotion(promotionId, targetStage, null, null);
                    foreach(int executionId in createdExecutions)
                        this.LogDebug($"Created execution #{executionId}.");
                    // Executions from this promotion are appended after they are logged, so the
                    // returned array keeps the order in which builds were promoted.
                    executionIds.AddRange(createdExecutions);
                }
            }

            return executionIds.ToArray();
        }

        /// <summary>
        /// Works only from the raw configuration values as strings, not the typed properties. For
        /// example, Force set to "true" and release "latest" gives "Force build in &lt;app&gt;
        /// latest"; any other Force text starts the summary with "Deploy".
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var shortDesc = new RichDescription();
            // Matching bool.TrueString while ignoring case means only the literal text "true" in
            // any casing counts; any other value, including an expression, reads as not forced.
            if (bool.TrueString.Equals((string)config[nameof(Force)], StringComparison.OrdinalIgnoreCase))
            {
                shortDesc.AppendContent(new Hilite("Force"));
            }
            else
            {
                shortDesc.AppendContent("Deploy");
            }

            shortDesc.AppendContent(
                " build in ",
                new ApplicationHilite((string)config[nameof(TargetApplicationName)]),
                " ",
                new Hilite((string)config[nameof(ReleaseNumber)])
            );

            var longDesc = new RichDescription();
            // The from and to parts are added to the long description only when their values are
            // non-empty, and in that order.
            if (!string.IsNullOrEmpty((string)config[nameof(FromPipelineStage)]))
            {
                longDesc.AppendContent("from ", new Hilite((string)config[nameof(FromPipelineStage)]));
            }
            if (!string.IsNullOrEmpty((string)config[nameof(ToPipelineStage)]))
            {
                longDesc.AppendContent("to ", new Hilite((string)config[nameof(ToPipelineStage)]));
            }
            // The wait clause appears only when the configured value is literally "true" in any
            // casing, so an unset value adds nothing here even though the property defaults to
            // true.
            if (bool.TrueString.Equals((string)config[nameof(WaitUntilExecutionCompletes)], StringComparison.OrdinalIgnoreCase))
            {
                longDesc.AppendContent(" and wait until complete");
            }

            return new ExtendedRichDescription(shortDesc, longDesc);
        }
    }
}
