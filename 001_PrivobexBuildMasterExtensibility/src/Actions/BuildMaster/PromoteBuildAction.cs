/*
 * Promotes active builds of other applications' releases to a pipeline stage, taking the releases
 * from one of three sources: a single other application, every application in a group and its
 * subgroups, or the releases that depend on the running release. Execute gathers these releases
 * and filters them with the inherited release check. For each active build it picks a target
 * stage, then asks the API to promote the build and create executions, and keeps the execution ids
 * so it can wait on them when asked. GetActionDescription describes the same three modes as text,
 * and the missing-property hook turns stored environment ids into stage names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.SimplePersistence;
using Tables = Privobex.BuildMaster.Data.Tables;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    [DisplayName("Promote Build in Other Applications")]
    [Description("Promotes builds in specified or dependent applications.")]
    [CustomEditor(typeof(PromoteBuildActionEditor))]
    [Tag("builds"), Tag("buildmaster")]
    public sealed class PromoteBuildAction : CreateOrPromoteBuildActionBase, IMissingPersistentPropertyHandler
    {
        /// <summary>
        /// Sets the log level when a build cannot be promoted or no dependent release is found:
        /// Error when set, otherwise Warning, or Information for the no-dependents case; the build
        /// is skipped either way.
        /// </summary>
        [Persistent]
        public bool FailIfCannotPromote { get; set; }
        /// <summary>
        /// When blank, builds at any stage qualify; otherwise only builds whose furthest stage name
        /// equals this, ignoring case.
        /// </summary>
        [Persistent]
        public string FromStage { get; set; }
        /// <summary>
        /// When blank, each build goes to the stage right after its current one; otherwise to the
        /// stage with this name, looked up in each release's own pipeline.
        /// </summary>
        [Persistent]
        public string ToStage { get; set; }

        protected override void Execute()
        {
            // Stays null unless an application or group is set, and null sends control to the
            // dependent-releases branch below.
            IList<Tables.Releases_Extended> releaseOverride = null;

            // OtherApplicationId takes precedence over ApplicationGroupId when both are positive.
            if (this.OtherApplicationId > 0)
            {
                releaseOverride = DB.Releases_GetReleases(this.OtherApplicationId, Domains.ReleaseStatus.Active);
            }
            else if (this.ApplicationGroupId > 0)
            {
                using (var context = new DB.Context())
                {
                    // Every group, keyed by id, is handed to ApplicationGroupChain, which answers
                    // the descendant test below.
                    SortedList<int, Tables.ApplicationGroups> apps = new SortedList<int, Tables.ApplicationGroups>();
                    foreach (Tables.ApplicationGroups appGroup in context.ApplicationGroups_GetApplicationGroups())
                    {
                        apps[appGroup.ApplicationGroup_Id] = appGroup;
                    }
                    var appGroupChain = new ApplicationGroupChain(apps);

                    var releaseList = new List<Tables.Releases_Extended>();

                    // Applications without a group are dropped, and the lookup yields an empty
                    // sequence for a group with no applications, so the inner loop does nothing
                    // for it.
                    var appsByGroup = context.Applications_GetApplications()
                        .Where(a => a.ApplicationGroup_Id != null)
                        .ToLookup(a => a.ApplicationGroup_Id.Value);

                    foreach (var appGroup in apps.Values)
                    {
                        // Takes each group that is the selected one or lies below it.
                        if (appGroupChain.IsDescendantOfGroup(this.ApplicationGroupId, appGroup.ApplicationGroup_Id))
                        {
                            foreach (var app in appsByGroup[appGroup.ApplicationGroup_Id])
                            {
                                releaseList.AddRange(context.Releases_GetReleases(app.Application_Id, Domains.ReleaseStatus.Active));
                            }
                        }
                    }

                    releaseOverride = releaseList;
                }
            }

            // The release filter applies to both explicit sources, and the ?. keeps the null that
            // selects the dependent branch.
            releaseOverride = releaseOverride?.Where(r => this.IsReleaseIncluded(r.Release_Number)).ToList();
            var executionIds = new List<int>();

            if (releaseOverride != null)
            {
                foreach (var r in releaseOverride)
                {
                    // A release with no pipeline has no stages to promote into, so it is warned
                    // about and skipped.
                    if (r.Pipeline_Id == null)
                    {
                        this.LogWarning($"Release {r.Release_Number} of {r.Application_Name} does not have a pipeline.");
                        continue;
                    }

                    // Only active builds of the release are considered; the pipeline is loaded
                    // once per release and shared by its builds.
                    var builds = DB.Builds_GetBuilds(r.Application_Id, r.Release_Number, Domains.BuildStatus.Active);
                    var pipeline = Pipeline.CreateFromId(r.Pipeline_Id.Value);

                    foreach (var build in builds)
                    {
                        if (!string.IsNullOrWhiteSpace(this.FromStage) && !string.Equals(this.FromStage, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                            continue;

                        PipelineStage stage;
                        if (string.IsNullOrWhiteSpace(this.ToStage))
                        {
                            // Example: with stages Integration, Testing, Production, a build
                            // furthest at Testing gives index 1, so nextIndex is 2 and the target
                            // is Production; a build already at Production gives 3, which equals
                            // Count, so it is skipped without a log.
                            var nextIndex = pipeline.Stages.IndexOf(build.Furthest_PipelineStage_Name) + 1;
                            if (nextIndex >= pipeline.Stages.Count)
                                continue;

                            stage = pipeline.Stages[nextIndex];
                        }
                        else
                        {
                            // A named stage missing from this release's pipeline skips only this
                            // build; other builds and releases still run.
                            stage = pipeline.Stages.TryGetStage(this.ToStage);
                            if (stage == null)
                            {
                                this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Warning, $"Cannot promote {build.Application_Name} {build.Release_Number} build {build.Build_Number} to {this.ToStage} because the pipeline does not have a stage with that name.");
                                continue;
                            }
                        }

                        // Environment names are matched against each target of the chosen stage,
                        // ignoring case, and the list is read again for each build.
                        var environments = DB.Environments_GetEnvironments()
                            .ToDictionary(
                                env => env.Environment_Name,
                                env => env.Environment_Id,
                                StringComparer.OrdinalIgnoreCase
                            );
                        bool missingEnvironment = false;
                        // Targets with no environment name are not checked.
                        foreach (var t in stage.Targets.Where(t => !string.IsNullOrEmpty(t.EnvironmentName)))
                        {
                            if (!environments.ContainsKey(t.EnvironmentName))
                            {
                                // An unknown environment is logged, and after all targets are
                                // checked this build is skipped.
                                this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Warning, $"Cannot promote {build.Application_Name} {build.Release_Number} build {build.Build_Number} to {this.ToStage} because the environment \"{t.EnvironmentName}\" targeted does not exist.");
                                missingEnvironment = true;
                            }
                        }
                        if (missingEnvironment)
                            continue;

                        // PromoteBuild is called with the force flag and the variables parsed from
                        // VariablesXml; its result goes with the stage to
                        // CreateExecutionsForStagePromotion, whose returned ids are kept for the
                        // optional wait.
                        var ids = Privobex.BuildMaster.API.Builds.CreateExecutionsForStagePromotion(
                            Privobex.BuildMaster.API.Builds.PromoteBuild(
                                build.Application_Id,
                                build.Release_Number,
                                build.Build_Number,
                                stage.Name,
                                null,
                                this.ForcePromotion,
                                DeserializeVariablesFromXmlToDict(this.VariablesXml)
                            ),
                            stage
                        );

                        executionIds.AddRange(ids);
                    }
                }
            }
            else
            {
                this.LogDebug("Getting dependent releases...");

                // Dependent releases of the release this action runs in, filtered by the same
                // release check as the other branch.
                var relData = API.Releases.GetDependentReleases(this.Context.ApplicationId, this.Context.ReleaseNumber).Where(r => this.IsReleaseIncluded(r.ReleaseNumber)).ToList();
                if (relData.Count == 0)
                {
                    // Nothing is promoted, and the method returns before the wait step.
                    this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Information, "There are no dependent releases.");
                    return;
                }

                foreach (var rel in relData)
                {
                    // Unlike the branch above, a release without a pipeline is skipped with no
                    // log.
                    if (rel.Pipeline == null)
                        continue;

                    var pipeline = rel.Pipeline;
                    foreach (var build in rel.Builds)
                    {
                        // A build with no latest stage yields a null name, which never matches a
                        // set FromStage.
                        if (!string.IsNullOrWhiteSpace(this.FromStage) && !string.Equals(this.FromStage, build.LatestPipelineStage?.Name, StringComparison.OrdinalIgnoreCase))
                            continue;

                        PipelineStage stage;
                        if (string.IsNullOrWhiteSpace(this.ToStage))
                        {
                            // Same next-stage rule as above, but here the index is found by the
                            // stage object instead of its name.
                            var nextIndex = pipeline.Stages.IndexOf(build.LatestPipelineStage) + 1;
                            if (nextIndex >= pipeline.Stages.Count)
                                continue;

                            stage = pipeline.Stages[nextIndex];
                        }
                        else
                        {
                            stage = pipeline.Stages.TryGetStage(this.ToStage);
                            if (stage == null)
                            {
                                this.Log(this.FailIfCannotPromote ? MessageLevel.Error : MessageLevel.Warning, $"Cannot promote {rel.ApplicationName} {rel.ReleaseNumber} build {build.BuildNumber} to {this.ToStage} because the pipeline does not have a stage with that name.");
                                continue;
                            }
                        }

                        // This branch checks no target environments and passes no variables to
                        // PromoteBuild.
                        var ids = Privobex.BuildMaster.API.Builds.CreateExecutionsForStagePromotion(
                            Privobex.BuildMaster.API.Builds.PromoteBuild(
                                rel.ApplicationId,
                                rel.ReleaseNumber,
                                build.BuildNumber,
                                stage.Name,
                                null,
                                this.ForcePromotion
                            ),
                            stage
                        );

                        executionIds.AddRange(ids);
                    }
                }
            }

            // Waits on the executions from either branch together, after every promotion has been
            // requested.
            if (this.WaitUntilExecutionCompletes)
                this.WaitForExecutions(executionIds);
        }

        /// <summary>
        /// The long text names the release filter and source stage. The short text follows the same
        /// precedence as Execute: other application, then group, then dependents. Blank stages read
        /// as current or next environment.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            var longDesc = new RichDescription();
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
                longDesc.AppendContent("for Release ", new Hilite(this.ReleaseNumber), " ");

            longDesc.AppendContent("from ", new Hilite(AH.CoalesceString(this.FromStage, "current environment")));

            var shortDesc = new RichDescription();

            string target;
            var toEnv = AH.CoalesceString(this.ToStage, "next environment");

            if (this.OtherApplicationId > 0)
            {
                shortDesc.AppendContent("Promote ", new ApplicationHilite(this.OtherApplicationId), " Build to ", new Hilite(toEnv));
            }
            else if (this.ApplicationGroupId > 0)
            {
                // A failed group lookup falls back to a placeholder so the description still
                // renders.
                try
                {
                    target = DB.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ApplicationGroup_Name;
                }
                catch
                {
                    target = "(unknown)";
                }

                shortDesc.AppendContent("Promote ", new Hilite(target), " Builds to ", new Hilite(toEnv));
            }
            else
            {
                shortDesc.AppendContent("Promote Builds of Dependent Applications to ", new Hilite(toEnv));
            }

            return new ExtendedRichDescription(shortDesc, longDesc);
        }
        /// <summary>
        /// Stored settings may carry FromEnvironmentId and ToEnvironmentId, which have no property
        /// here. Each id that parses as an integer is looked up, and its environment name becomes
        /// FromStage or ToStage, or null if no row comes back.
        /// </summary>
        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            var fromEnvId = AH.ParseInt(missingProperties.GetValueOrDefault("FromEnvironmentId"));
            var toEnvId = AH.ParseInt(missingProperties.GetValueOrDefault("ToEnvironmentId"));
            if (fromEnvId != null)
            {
                this.FromStage = DB.Environments_GetEnvironment(fromEnvId).Environments_Extended.FirstOrDefault()?.Environment_Name;
            }
            if (toEnvId != null)
            {
                this.ToStage = DB.Environments_GetEnvironment(toEnvId).Environments_Extended.FirstOrDefault()?.Environment_Name;
            }
        }
    }
}
