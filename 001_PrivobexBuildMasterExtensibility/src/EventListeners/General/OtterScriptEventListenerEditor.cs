/*
 * Edits a listener that ties a plan name to chosen events. The event picker shows and posts event
 * descriptions, not codes. BindToForm maps the stored codes to descriptions, and CreateFromForm
 * maps the posted descriptions back to codes, both by joining against the full event catalog.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.EventListeners.General
{
    internal sealed class OtterScriptEventListenerEditor : EventListenerEditorBase
    {
        private ValidatingTextBox txtPlanName;
        private TagTextBox lstEvents;

        public override void BindToForm(EventListenerBase _extension)
        {
            var extension = (OtterScriptEventListener)_extension;

            txtPlanName.Text = extension.PlanName;

            // The join keeps the stored codes in their stored order and drops any code that has no
            // catalog entry.
            this.lstEvents.SelectedTags.AddRange(extension.EventCodes.Join(BuildMasterEvent.GetBuildMasterEvents(), c => c, e => e.EventCode, (c, e) => e.EventDescription));
        }
        public override EventListenerBase CreateFromForm()
        {
            // Reads the raw posted value, a comma-separated list of descriptions; a missing field
            // gives an empty array, and descriptions not in the catalog are dropped. Example:
            // "A,,B" splits into "A" and "B", and only those that match a description become
            // codes.
            var codes = ((HttpContext.Current.Request.Form[lstEvents.ID] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Join(BuildMasterEvent.GetBuildMasterEvents(), desc => desc, e => e.EventDescription, (desc, e) => e.EventCode)
                .ToArray();

            return new OtterScriptEventListener
            {
                PlanName = txtPlanName.Text,
                EventCodes = codes
            };
        }

        protected override void CreateChildControls()
        {
            // Autocompletes from the active deployment plans, sorted by name.
            this.txtPlanName = new ValidatingTextBox { Required = true, AutoCompleteValues = DB.Plans_GetPlans(null, PlanTypes.Deployment).Where(p => p.Active_Indicator).OrderBy(p => p.Plan_Name).Select(p => p.Plan_Name).ToList() };

            // In a pipeline context, the choices are narrowed to workflow-only events.
            var events = this.PipelineId != null
                ? BuildMasterEvent.GetWorkflowOnlyBuildMasterEvents()
                : BuildMasterEvent.GetBuildMasterEvents();

            // The static client ID keeps the element id "lstEvents"; the name attribute makes the browser post the
            // field under "lstEvents", which CreateFromForm reads from the raw form.
            this.lstEvents = new TagTextBox(events.Select(e => e.EventDescription)) { ID = "lstEvents", ClientIDMode = ClientIDMode.Static };
            this.lstEvents.Attributes.Add("name", "lstEvents");

            this.Controls.Add(
                new SlimFormField("Plan:", this.txtPlanName),
                new SlimFormField("Event triggers:", this.lstEvents)
            );
        }
    }
}
