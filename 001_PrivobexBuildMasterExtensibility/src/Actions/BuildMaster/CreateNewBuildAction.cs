/*
 * Creates and promotes builds in other applications, drawing the releases from one of three
 * sources: the active releases of one application, the active releases of every application in an
 * application group or any group below it, or the releases that depend on the current context's
 * application and release. Every candidate release must pass IsReleaseIncluded. When nothing is
 * left, a message is logged and no build is created. The ids of the created builds' executions can
 * then be waited on, and GetActionDescription follows the same three-way choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Web;
using Privobex.Serialization;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Domains = Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility;
using System.ComponentModel;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    /// <summary>
    /// Creates a new build of the deployed release, of the specified release, or of dependent releases.
    /// </summary>
    [CustomEditor(typeof(CreateNewBuildActionEditor))]
    [DisplayName("Create New Build in Other Applications")]
    [Description("Creates a new build in specified or dependent applications.")]
    [Tag("builds"), Tag("buildmaster")]
    public sealed class CreateNewBuildAction : CreateOrPromoteBuildActionBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether to fail on invalid release.
        /// </summary>
        [Persistent]
        public bool FailIfCannotCreate { get; set; }

        /// <summary>
        /// Performs the operation.
        /// </summary>
        protected override void Execute()
        {
            // figure out what releases we need to create builds for
            IList<Releases_Extended> releases = null;
            // OtherApplicationId wins when both ids are positive; an id of zero or less means that
            // source was not chosen.
            if (this.OtherApplicationId > 0)
            {
                // Only releases in Active status of that single application become candidates.
                releases = DB.Releases_GetReleases(this.OtherApplicationId, Domains.ReleaseStatus.Active, null, null, null);
            }
            else if (this.ApplicationGroupId > 0)
            {
                // custom logic to enumerate all active releases in app groups
                // (get a list of all applications, filter the ones related to the specified app group, get the active release for each app)
                
                using (var context = new DB.Context())
                {
                    // Indexes every group by its id; if an id repeats, the row read last is kept.
                    var groups = new SortedList<int, ApplicationGroups>();
                    foreach (var g in context.ApplicationGroups_GetApplicationGroups())
                        groups[g.ApplicationGroup_Id] = g;

                    var groupChain = new ApplicationGroupChain(groups);
                    var releasesToCreate = new List<Releases_Extended>();

                    // Applications with no group are dropped. Indexing the lookup with a group
                    // that has no applications yields an empty sequence, so the loop below needs
                    // no check.
                    var appLookup = context.Applications_GetApplications(null, null)
                      .Where(a => a.ApplicationGroup_Id.HasValue)
                      .ToLookup(a => a.ApplicationGroup_Id.Value);

                    foreach (var group in groups.Values)
                    {
                        // Takes each group that is the selected one or lies below it.
                        if (groupChain.IsDescendantOfGroup(this.ApplicationGroupId, group.ApplicationGroup_Id))
                        {
                            foreach (var app in appLookup[group.ApplicationGroup_Id])
                            {
                                // Every active release of each matching application is added, so
                                // an application with two active releases gets two builds.
                                releasesToCreate.AddRange(
                                    context.Releases_GetReleases(app.Application_Id, Domains.ReleaseStatus.Active, null, null, null)
                                );
                            }
                        }
                    }

                    releases = releasesToCreate;
                }
            }

            // The filter applies to both the application and the group source. A null list stays
            // null, and that null is what selects the dependent-release branch below.
            releases = releases?.Where(r => this.IsReleaseIncluded(r.Release_Number)).ToList();

            // build a list of created builds in other applications...
            var newBuilds = new List<CreatedBuild>();

            // either create releases specified by application, or build the dependent release list...
            if (releases != null)
            {
                // The list can be empty because nothing was active or because IsReleaseIncluded
                // removed every release.
                if (releases.Count == 0)
                {
                    // Logged as Error when FailIfCannotCreate is set and as Warning otherwise;
                    // either way the action stops here.
                    this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, "There are no active releases in the specified applications.");
                    return;
                }

                foreach (var release in releases)
                {
                    this.LogDebug("Creating build in " + release.Application_Name + " " + release.Release_Name + "...");
                    // Only the application id and release number are passed here. The
                    // dependent-release branch also passes the deserialized variables.
                    var createdBuild = API.Builds.CreateAndPromoteBuild(release.Application_Id, release.Release_Number);
                    newBuilds.Add(createdBuild);
                    this.LogInformation("Created build " + createdBuild.BuildNumber + " of " + release.Application_Name + " " + release.Release_Name + ".");
                }
            }
            else
            {
                // build a dependent release list...
                this.LogDebug("Getting dependent releases...");
                // Dependents are looked up from the release being executed and filtered by the
                // same IsReleaseIncluded test as the other sources.
                var dependentReleases = API.Releases.GetDependentReleases(this.Context.ApplicationId, this.Context.ReleaseNumber).Where(r => this.IsReleaseIncluded(r.ReleaseNumber)).ToList();

                if (dependentReleases.Count == 0)
                {
                    // Unlike the branch above, the message falls back to Information rather than
                    // Warning when FailIfCannotCreate is off.
                    this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Information, "There are no dependent releases.");
                    return;
                }

                foreach (var release in dependentReleases)
                {
                    this.LogDebug("Creating build in " + release.ApplicationName + " " + release.ReleaseName + "...");
                    // VariablesXml is deserialized again for each dependent release.
                    var createdBuild = API.Builds.CreateAndPromoteBuild(release.ApplicationId, release.ReleaseNumber, variables: DeserializeVariablesFromXmlToDict(this.VariablesXml));
                    newBuilds.Add(createdBuild);
                    this.LogInformation("Created build " + createdBuild.BuildNumber + " of " + release.ApplicationName + " " + release.ReleaseName + ".");
                }
            }

            // waits for executions to complete...
            if (this.WaitUntilExecutionCompletes)
                WaitForExecutions(newBuilds.SelectMany(b => b.ExecutionIds));
        }

        /// <summary>
        /// Gets a rich description of the trigger for viewing in the UI.
        /// </summary>
        /// <returns></returns>
        public override ExtendedRichDescription GetActionDescription()
        {
            // Holds the optional "for release" text that all three descriptions share; it stays
            // empty when ReleaseNumber is null or empty.
            var variableDescription = new RichDescription();

            if (!string.IsNullOrEmpty(this.ReleaseNumber))
            {
                variableDescription.AppendContent("for release ", new Hilite(this.ReleaseNumber), " ");
            }

            // Uses the same precedence as Execute, so the description matches the source the
            // action will use.
            if (this.OtherApplicationId > 0)
            {
                return new ExtendedRichDescription(
                    new RichDescription("Create New ", new ApplicationHilite(this.OtherApplicationId), " Build"),
                    variableDescription
                );
            }
            else if (this.ApplicationGroupId > 0)
            {
                string groupName;

                try
                {
                    // This runs a database query every time the description is built.
                    groupName = DB.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ApplicationGroup_Name;
                }
                catch
                {
                    // Any exception from the lookup is caught and replaced with a placeholder, so
                    // a failed query does not stop the description from being built.
                    groupName = "(unknown)";
                }

                return new ExtendedRichDescription(
                    new RichDescription("Create New ", new Hilite(groupName), " Builds"),
                    variableDescription
                );
            }
            else
            {
                return new ExtendedRichDescription(
                    new RichDescription("Create Builds of Dependent Applications"),
                    variableDescription
                );
            }
        }
    }
}
