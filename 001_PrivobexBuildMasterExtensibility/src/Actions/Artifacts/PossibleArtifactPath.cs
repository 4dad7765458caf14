/*
 * Lists the places a named artifact might come from during a deployment, with one entry per
 * source. The first entry always stands for all deployables of the current application, at the
 * context's release and build. Next comes one entry for each deployable the current release pulls
 * in by reference, carrying that other release's number and a chosen build. Last comes one entry
 * for each remaining deployable of the application, at the context's release and build. A lazy
 * iterator produces the entries, and the public method copies them into a read-only list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    internal sealed class PossibleArtifactPath : IEquatable<PossibleArtifactPath>
    {
        /// <summary>
        /// The constructor is private, so instances come only from the factory below.
        /// </summary>
        private PossibleArtifactPath()
        {
        }

        /// <summary>
        /// Not stored: every read calls Artifact.GetArtifact with the four identifying values and
        /// gives null whenever that call returns null.
        /// </summary>
        public string AbsolutePath => Artifact.GetArtifact(this.ApplicationId, this.ReleaseNumber, this.BuildNumber, this.ArtifactName)?.FullPath;
        /// <summary>
        /// The value 0 is used only by the first, all-deployables entry.
        /// </summary>
        public int DeployableId { get; private set; }
        public string DeployableName { get; private set; }
        public int ApplicationId { get; private set; }
        public string ReleaseNumber { get; private set; }
        public string BuildNumber { get; private set; }
        /// <summary>
        /// True only for referenced deployables. For these, ApplicationId, ReleaseNumber and
        /// BuildNumber come from the referenced release, not from the context.
        /// </summary>
        public bool IsReferenced { get; private set; }
        public string ArtifactName { get; private set; }

        public static IList<PossibleArtifactPath> GetAllPossibleArtifactPaths(IAgentBasedActionExecutionContext context, DeployArtifactOptions options, string artifactsBasePath)
        {
            // The checks run here, outside the iterator, so bad arguments throw at the call rather
            // than on first enumeration. A blank or whitespace-only base path also throws
            // ArgumentNullException.
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(artifactsBasePath))
                throw new ArgumentNullException(nameof(artifactsBasePath));

            // ToList runs every DB lookup at once, so callers get a fixed list instead of
            // re-running the queries on each enumeration.
            return GetAllPossibleArtifactPathsInternal(context, options, artifactsBasePath).ToList().AsReadOnly();
        }

        private static IEnumerable<PossibleArtifactPath> GetAllPossibleArtifactPathsInternal(IAgentBasedActionExecutionContext context, DeployArtifactOptions options, string artifactsBasePath)
        {
            yield return new PossibleArtifactPath
            {
                DeployableId = 0,
                DeployableName = "(all deployables)",
                ApplicationId = context.ApplicationId,
                ReleaseNumber = context.ReleaseNumber,
                BuildNumber = context.BuildNumber,
                IsReferenced = false,
                ArtifactName = options.ArtifactName
            };

            var currentRelease = DB.Releases_GetReleaseSlim(context.ApplicationId, context.ReleaseNumber);
            // Keeps only rows of inclusion type Referenced. The same sequence also filters the
            // remaining deployables further down.
            var referencedDeployables = DB.Releases_GetReleaseDeployables(context.ApplicationId, currentRelease.Release_Id).Where(rd => rd.InclusionType_Code == DeployableInclusionTypes.Referenced);
            foreach (var referencedDeployable in referencedDeployables)
            {
                var referencedRelease = DB.Releases_GetReleaseSlim(referencedDeployable.Referenced_Application_Id.Value, referencedDeployable.Referenced_Release_Number);

                string buildNumber = null;
                // Picks the build promoted to the latest pipeline stage, because promotions sort
                // by their stage's position in the pipeline, highest first. With stages
                // Integration, Testing and Production, build 4 in Integration (0) and build 3 in
                // Testing (1) give build 3. A stage name missing from the pipeline sorts as -1,
                // after all others.
                if (options.UseFurthestBuildForReferencedDeployable)
                {
                    var pipeline = Pipelines.Pipeline.CreateFromId(referencedRelease.Pipeline_Id.Value);
                    var stageNames = pipeline.Stages.Select(s => s.Name).ToList();
                    buildNumber = DB.Builds_GetPromotions(referencedRelease.Application_Id, referencedRelease.Release_Number).OrderByDescending(p => stageNames.IndexOf(p.PipelineStage_Name)).Select(p => p.Build_Number).FirstOrDefault();
                }

                // Used when the option is off or no promotion exists: it takes the build with the
                // highest Build_Sequence. If the release has no builds, BuildNumber stays null.
                if (buildNumber == null)
                    buildNumber = DB.Builds_GetBuilds(referencedRelease.Application_Id, referencedRelease.Release_Number).OrderByDescending(b => b.Build_Sequence).Select(b => b.Build_Number).FirstOrDefault();

                yield return new PossibleArtifactPath
                {
                    DeployableId = referencedDeployable.Deployable_Id,
                    DeployableName = referencedDeployable.Deployable_Name,
                    ApplicationId = referencedDeployable.Referenced_Application_Id.Value,
                    ReleaseNumber = referencedDeployable.Referenced_Release_Number,
                    BuildNumber = buildNumber,
                    IsReferenced = true,
                    ArtifactName = options.ArtifactName
                };
            }

            // Takes every deployable of the current application whose id is not among the
            // referenced ones, at the context's release and build.
            var remainingDeployables = DB.Applications_GetDeployables(context.ApplicationId).Where(d => !referencedDeployables.Select(rd => rd.Deployable_Id).Contains(d.Deployable_Id));
            foreach (var deployable in remainingDeployables)
            {
                yield return new PossibleArtifactPath
                {
                    DeployableId = deployable.Deployable_Id,
                    DeployableName = deployable.Deployable_Name,
                    ApplicationId = deployable.Application_Id,
                    ReleaseNumber = context.ReleaseNumber,
                    BuildNumber = context.BuildNumber,
                    IsReferenced = false,
                    ArtifactName = options.ArtifactName
                };
            }
        }

        /// <summary>
        /// Only DeployableId is compared, so two entries are equal whenever they name the same
        /// deployable, whatever their release or build.
        /// </summary>
        public bool Equals(PossibleArtifactPath other)
        {
            return this.DeployableId == other.DeployableId;
        }
    }
}
