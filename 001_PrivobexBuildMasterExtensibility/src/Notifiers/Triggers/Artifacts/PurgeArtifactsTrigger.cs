/*
 * Deletes the artifact directories of rejected builds in one of two modes picked by the persisted
 * PurgeArtifactTriggerType. The trigger subscribes to both build rejection and promotion
 * completion, and EventOccured ignores whichever event the current mode doesn't use. In
 * release-deployed mode it looks up the promoted build, checks that it is Deployed in the event's
 * environment, then purges every rejected build of that release. The editor offers a two-item
 * dropdown whose values are enum names, so the mode round-trips through ToString and Enum.Parse.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.IO;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Events.Internal;
using Privobex.BuildMaster.Configuration;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.Artifacts
{
    /// <summary>
    /// Deletes the artifacts of a rejected build, if the specified event occurs.
    /// </summary>
    [NotifierProperties("Purge Artifacts", "Automatically purges build artifacts created in rejected builds.")]
    [CustomEditor(typeof(PurgeArtifactsTriggerEditor))]
    public sealed class PurgeArtifactsTrigger : NotifierBase, ITrigger
    {
        public PurgeArtifactsTrigger()
        {
        }

        /// <summary>
        /// Persisted mode deciding which subscribed event performs the purge; the editor writes and
        /// reads it by enum member name.
        /// </summary>
        [Persistent]
        public PurgeArtifactTriggerType PurgeArtifactTriggerType { get; set; }

        public override EventType[] Events
        {
            get
            {
                // Both event types are returned whatever the mode, so the trigger always receives
                // both and EventOccured drops the one its mode doesn't use.
                return new EventType[]
                {
                    EventTypes.Build_Rejected,
                    EventTypes.Build_Promotion_Completed
                };
            }
        }
        public override void EventOccured(NotificationContext context)
        {
            if (this.PurgeArtifactTriggerType == PurgeArtifactTriggerType.ReleaseDeployed)
            {
                // In ReleaseDeployed mode a Build_Rejected event returns here without purging
                // anything.
                if (!context.Event.EventCode.Equals(EventTypes.Build_Promotion_Completed.EventCode))
                    return;

                // Looks up the build named by the promotion's application, release and build
                // number; FirstOrDefault gives null when no row comes back, which the next check
                // turns into a silent return.
                var promoting = StoredProcs
                    .Builds_GetBuild(
                        (int?)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id),
                        (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number),
                        (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Build_Number)
                        )
                    .Execute()
                    .FirstOrDefault();

                if (promoting == null)
                    return;

                //check that release has been fully deployed
                if (promoting.BuildStatus_Name != Data.Domains.BuildStatus.Deployed)
                    return;

                //should we fire?
                if (promoting.Current_Environment_Id == (int?)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Environment_Id))
                {
                    // Reached only when the promoted build is Deployed and its current environment
                    // equals the event's environment; the query lists every Rejected build of the
                    // same application and release, not just the promoted build number, so one
                    // deployment purges all rejected builds of that release.
                    var allBuilds = StoredProcs
                        .Builds_GetBuilds(
                            (int?)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id),
                            (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number),
                            Data.Domains.BuildStatus.Rejected
                            )
                        .Execute();

                    foreach (var build in allBuilds)
                    {
                        PurgeBuildArtifacts(build.Application_Id, build.Release_Number, build.Build_Number);
                    }
                }
            }
            else if (this.PurgeArtifactTriggerType == PurgeArtifactTriggerType.BuildRejected)
            {
                // Likewise a Build_Promotion_Completed event is ignored in BuildRejected mode.
                if (!context.Event.EventCode.Equals(EventTypes.Build_Rejected.EventCode))
                    return;

                // Purges only the rejected build itself, using the identifiers carried by the
                // event.
                PurgeBuildArtifacts(
                    (int)context.GetDetail(EventTypes.Build_Rejected.EventDetails.Application_Id),
                    (string)context.GetDetail(EventTypes.Build_Rejected.EventDetails.Release_Number),
                    (string)context.GetDetail(EventTypes.Build_Rejected.EventDetails.Build_Number)
                    );
            }
            else
            {
                // Reached for any stored value other than the two handled modes.
                throw new InvalidOperationException("Unknown PurgeArtifactTriggerType");
            }
        }
        public override string ToString()
        {
            switch (this.PurgeArtifactTriggerType)
            {
                case PurgeArtifactTriggerType.ReleaseDeployed:
                    return "Purges artifacts from rejected builds once a release is deployed.";

                case PurgeArtifactTriggerType.BuildRejected:
                    return "Purges artifacts from build once it's rejected.";
                default:
                    return "Unknown PurgeArtifactTriggerType";
            }
            
        }

        /// <summary>
        /// Artifacts sit under ArtifactsBasePath/application/release/build; for application 5,
        /// release "1.2" and build "3" the path handed to DirectoryEx.Clear is
        /// ArtifactsBasePath\5\1.2\3 on Windows.
        /// </summary>
        private static void PurgeBuildArtifacts(int applicationId, string releaseNumber, string buildNumber)
        {
            DirectoryEx.Clear(Path.Combine(CoreExConfig.ArtifactsBasePath, Path.Combine(applicationId.ToString(), Path.Combine(releaseNumber, buildNumber))));
        }
    }

    internal sealed class PurgeArtifactsTriggerEditor : NotifierEditorBase
    {
        private DropDownList ddlPurgeArtifactTriggerType;

        public PurgeArtifactsTriggerEditor()
        {
        }

        public override void BindToForm(NotifierBase extension)
        {
            // Builds the dropdown through CreateChildControls if it doesn't exist yet, so the
            // assignment below has a control to set.
            EnsureChildControls();

            var trigger = (PurgeArtifactsTrigger)extension;
            // The stored enum name matches an item value because the items were created from the
            // same ToString names.
            this.ddlPurgeArtifactTriggerType.SelectedValue = trigger.PurgeArtifactTriggerType.ToString();
        }

        public override NotifierBase CreateFromForm()
        {
            EnsureChildControls();

            // Enum.Parse succeeds for either item because each item value is an enum member name.
            return new PurgeArtifactsTrigger
            {
                PurgeArtifactTriggerType = (PurgeArtifactTriggerType)Enum.Parse(typeof(PurgeArtifactTriggerType), this.ddlPurgeArtifactTriggerType.SelectedValue),
            };
        }

        protected override void CreateChildControls()
        {
            // With nothing else selected the first item is shown, so "After Release is Deployed"
            // is the default the group description mentions.
            this.ddlPurgeArtifactTriggerType = new DropDownList 
            {
                Items = 
                { 
                    new ListItem("After Release is Deployed", PurgeArtifactTriggerType.ReleaseDeployed.ToString()),
                    new ListItem("Immediately after Rejection", PurgeArtifactTriggerType.BuildRejected.ToString())
                }
            };


            this.Controls.Add(
                new FormFieldGroup(
                    "Options",
                    "Artifacts of a rejected build can be purged once the release is deployed (default) or immediately upon build rejection.",
                    false,
                    new StandardFormField("Purge Build Artifacts:", ddlPurgeArtifactTriggerType)
                )
            );

        }
    }
}
