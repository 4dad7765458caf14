/*
 * Edits a server-error listener's environment filter with a tag textbox that offers every
 * environment name from the database. On save, the filter is read straight from the posted form
 * under a fixed key, rather than from the control.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    internal sealed class ServerErrorEventListenerEditor : BuildMaster.Web.Controls.Extensions.EventListenerEditorBase
    {
        /// <summary>
        /// Serves as both the control ID and its HTML name attribute, so the posted field appears
        /// in Request.Form under exactly this key.
        /// </summary>
        private const string NonSimplePageIdHack = "txtEnvironments";
        private TagTextBox txtEnvironments;

        protected override void CreateChildControls()
        {
            var potential = BuildMaster.Data.DB.Environments_GetEnvironments().Select(e => e.Environment_Name);
            txtEnvironments = new TagTextBox(potential)
            {
                DefaultText = "all environments",
                ID = NonSimplePageIdHack
            };
            txtEnvironments.Attributes.Add("name", NonSimplePageIdHack);

            Controls.Add(new SlimFormField("Environment filter:", txtEnvironments)
            {
                HelpText = "Only servers in the specified environments will cause notifications to be dispatched."
            });
        }

        public override void BindToForm(EventListenerBase extension)
        {
            var ext = (ServerErrorEventListener)extension;
            // A listener with no stored environments adds no tags.
            txtEnvironments.SelectedTags.AddRange(ext.Environments ?? new string[0]);
        }

        public override EventListenerBase CreateFromForm()
        {
            var ext = new ServerErrorEventListener
            {
                Environments = HttpContext.Current.Request.Form[NonSimplePageIdHack]?.Split(new[] { ',' })
            };
            return ext;
        }
    }
}
