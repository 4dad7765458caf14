/*
 * Edits a listener that publishes details to a URL, with a chosen HTTP method and body content
 * type, when the selected events occur. BindToForm copies a stored listener into the controls.
 * CreateFromForm builds a new listener from the posted form and turns the posted event
 * descriptions back into event codes through the event catalog.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.EventListeners.General
{
    internal sealed class PublishDetailsEventListenerEditor : EventListenerEditorBase
    {
        private ValidatingTextBox txtUrl;
        private DropDownList ddlHttpMethod;
        private DropDownList ddlBodyContentType;
        private TagTextBox lstEvents;

        public override void BindToForm(EventListenerBase _extension)
        {
            var extension = (PublishDetailsEventListener)_extension;

            this.txtUrl.Text = extension.Url;
            // Selects the item whose value equals the stored method; the list holds only POST and
            // PUT.
            this.ddlHttpMethod.SelectedValue = extension.HttpMethod;
            // The content type is stored and listed by enum name, so ToString here and Enum.Parse
            // in CreateFromForm round-trip.
            this.ddlBodyContentType.SelectedValue = extension.BodyContentType.ToString();

            // Unlike a join, this lists the selected descriptions in catalog order and ignores
            // stored codes that have no catalog entry.
            this.lstEvents.SelectedTags.AddRange(
                BuildMasterEvent.GetBuildMasterEvents()
                .Where(e => extension.EventCodes.Contains(e.EventCode))
                .Select(e => e.EventDescription)
            );
        }

        public override EventListenerBase CreateFromForm()
        {
            // The form key is the control's ID, "lstEvents", which matches the name attribute set
            // in CreateChildControls. A missing field yields no codes, and unknown descriptions
            // are dropped.
            var codes = ((HttpContext.Current.Request.Form[this.lstEvents.ID] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Join(BuildMasterEvent.GetBuildMasterEvents(), desc => desc, e => e.EventDescription, (desc, e) => e.EventCode)
                .ToArray();

            return new PublishDetailsEventListener
            {
                Url = this.txtUrl.Text,
                HttpMethod = this.ddlHttpMethod.SelectedValue,
                BodyContentType = (PublishDetailsEventListener.ContentType)Enum.Parse(typeof(PublishDetailsEventListener.ContentType), this.ddlBodyContentType.SelectedValue),
                EventCodes = codes
            };
        }

        protected override void CreateChildControls()
        {
            this.txtUrl = new ValidatingTextBox { Required = true };

            this.ddlHttpMethod = new DropDownList();
            this.ddlHttpMethod.Items.Add("POST");
            this.ddlHttpMethod.Items.Add("PUT");

            this.ddlBodyContentType = new DropDownList();
            this.ddlBodyContentType.Items.Add(new ListItem("JSON", PublishDetailsEventListener.ContentType.Json.ToString()));
            this.ddlBodyContentType.Items.Add(new ListItem("Form (URL Encoded)", PublishDetailsEventListener.ContentType.FormUrlEncoded.ToString()));
            this.ddlBodyContentType.Items.Add(new ListItem("XML", PublishDetailsEventListener.ContentType.Xml.ToString()));

            // A pipeline context offers only workflow-only events; CreateFromForm still matches
            // against the full catalog.
            var events = this.PipelineId != null
                ? BuildMasterEvent.GetWorkflowOnlyBuildMasterEvents()
                : BuildMasterEvent.GetBuildMasterEvents();

            this.lstEvents = new TagTextBox(events.Select(e => e.EventDescription)) { ID = "lstEvents" };
            this.lstEvents.Attributes.Add("name", "lstEvents");

            this.Controls.Add(
                new SlimFormField("Publish URL:", this.txtUrl),
                new SlimFormField("HTTP method:", this.ddlHttpMethod),
                new SlimFormField("Content type:", this.ddlBodyContentType),
                new SlimFormField("Event triggers:", this.lstEvents)
            );
        }
    }
}
