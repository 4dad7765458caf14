/*
 * Edits a PurgeArtifactsEventListener through a radio list whose item values are PurgeEvent names,
 * so the setting round-trips through ToString and Enum.Parse. CreateChildControls has to build the
 * list before BindToForm or CreateFromForm can touch it.
 */
using System;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Controls;
using System.Web.UI.WebControls;

namespace Privobex.BuildMaster.Extensibility.EventListeners.Artifacts
{
    internal sealed class PurgeArtifactsEventListenerEditor : EventListenerEditorBase
    {
        private RadioButtonList ddlPurgeArtifactTriggerType;

        public override void BindToForm(EventListenerBase extension)
        {
            // The stored enum name must equal one of the two item values for this selection to
            // match an item.
            ddlPurgeArtifactTriggerType.SelectedValue = ((PurgeArtifactsEventListener)extension).PurgeEvent.ToString();
        }

        public override EventListenerBase CreateFromForm()
        {
            // Enum.Parse throws if the selected value is empty or is not a PurgeEvent name.
            return new PurgeArtifactsEventListener()
            {
                PurgeEvent = (PurgeEvent)Enum.Parse(typeof(PurgeEvent), this.ddlPurgeArtifactTriggerType.SelectedValue)
            };
        }

        protected override void CreateChildControls()
        {
            ddlPurgeArtifactTriggerType = new RadioButtonList()
            {
                Items = { new ListItem("Purge all artifacts from all rejected builds once the release is deployed to its final environment", PurgeEvent.ReleaseDeployed.ToString()),
                          new ListItem("Purge all artifacts from a rejected build as soon as it becomes rejected", PurgeEvent.BuildRejected.ToString()) }
        };
            // Default choice for a new listener; BindToForm replaces it when an existing one is
            // edited.
            ddlPurgeArtifactTriggerType.SelectedValue = PurgeEvent.ReleaseDeployed.ToString();

            this.Controls.Add(
                new SlimFormField("Purge behavior:", this.ddlPurgeArtifactTriggerType)
            );
        }
    }
}
