/*
 * Deletes the artifact folders of rejected builds at one of two moments. The first is when a
 * promotion leaves a build of the same release deployed in its environment; the second is as soon
 * as a single build is rejected. GetEventTypes subscribes to both events, and EventOccurred uses
 * the persisted PurgeEvent setting to decide which one it acts on, ignoring the other. Both paths
 * end in PurgeBuildArtifacts, which clears the folder for that application, release and build
 * under the artifacts base path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.EventListeners.Artifacts;
using Privobex.IO;
using System.Xml.Serialization;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.EventListeners.Artifacts
{
    [EventListenerProperties("Purge Artifacts", "Purges build artifacts created in rejected builds after the build or release is deployed.")]
    [CustomEditor(typeof(PurgeArtifactsEventListenerEditor))]
    public sealed class PurgeArtifactsEventListener : EventListenerBase
    {
        /// <summary>
        /// Persisted setting chosen in the editor; it decides which of the two subscribed events
        /// does any work.
        /// </summary>
        [Persistent]
        public PurgeEvent PurgeEvent { get; set; }

        public override IEnumerable<string> GetEventTypes()
        {
            // Both events are subscribed whatever PurgeEvent is, so EventOccurred has to drop the
            // unwanted one by its type.
            return new[] { BuildPromotionCompletedEvent.EventCode, BuildRejectedEvent.EventCode };
        }
        public override void EventOccurred(BuildMasterEvent eventDetails)
        {
            if (this.PurgeEvent == PurgeEvent.ReleaseDeployed)
            {
                var promoted = eventDetails as BuildPromotionCompletedEvent;
                // In this mode rejected events still arrive; they fail the cast and are ignored
                // here.
                if (promoted == null)
                    return;

                var build = StoredProcs.Builds_GetBuild(promoted.ApplicationId, promoted.ReleaseNumber, promoted.BuildNumber).Execute().FirstOrDefault();
                if (build == null)
                    return;

                // The Deployed status is read fresh from the database rather than from the event,
                // and any other status stops the purge.
                if (build.BuildStatus_Name != Privobex.BuildMaster.Data.Domains.BuildStatus.Deployed)
                    return;

                // The build must still sit in the environment this promotion completed in, so a
                // promotion event for a build that has since moved on does nothing.
                if (build.Current_Environment_Id != promoted.EnvironmentId)
                    return;

                // The last filter is null, so every rejected build of the release is cleared,
                // including ones cleared on an earlier deployment.
                var rejectedBuilds = StoredProcs.Builds_GetBuilds(promoted.ApplicationId, promoted.ReleaseNumber, Privobex.BuildMaster.Data.Domains.BuildStatus.Rejected, null).Execute();
                foreach (var rejectedBuild in rejectedBuilds)
                {
                    PurgeBuildArtifacts(rejectedBuild.Application_Id, rejectedBuild.Release_Number, rejectedBuild.Build_Number);
                }
            }
            else if (this.PurgeEvent == PurgeEvent.BuildRejected)
            {
                var rejected = eventDetails as BuildRejectedEvent;
                if (rejected == null)
                    return;

                // ApplicationId is nullable on this event, and .Value throws if it has no value.
                PurgeBuildArtifacts(rejected.ApplicationId.Value, rejected.ReleaseNumber, rejected.BuildNumber);
            }
            else
            {
                // Reached only for a PurgeEvent value other than the two handled above.
                throw new InvalidOperationException("Unknown PurgeEvent");
            }
        }

        public override Privobex.BuildMaster.Extensibility.ExtensionComponentDescription GetCustomDescription()
        {
            // Any value other than ReleaseDeployed gets the rejection wording.
            if (this.PurgeEvent == PurgeEvent.ReleaseDeployed)
            {
                return new ExtensionComponentDescription("Purge all artifacts from all rejected builds once the release is deployed to its final environment.");
            }
            else
            {
                return new ExtensionComponentDescription("Purge all artifacts from a rejected build as soon as it becomes rejected.");
            }
        }

        private static void PurgeBuildArtifacts(int applicationId, string releaseNumber, string buildNumber)
        {
            // The folder is base/application/release/build, for example base/12/1.3/7 for
            // application 12, release 1.3, build 7.
            DirectoryEx.Clear(PathEx.Combine(CoreExConfig.ArtifactsBasePath, PathEx.Combine(applicationId.ToString(), PathEx.Combine(releaseNumber, buildNumber))));
        }
    }
}
