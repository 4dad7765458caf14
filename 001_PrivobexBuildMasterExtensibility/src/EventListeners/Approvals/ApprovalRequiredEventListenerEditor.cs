/*
 * Edits the email behavior setting of an approval-required listener through a radio list with
 * three options. CreateChildControls builds the list, BindToForm selects the item that matches a
 * stored listener, and CreateFromForm builds a new listener from the selected item. Each item's
 * value is an enum member name, so a setting round-trips through ToString and Enum.Parse.
 */
using System;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.EventListeners.Approvals
{
    internal sealed class ApprovalRequiredEventListenerEditor : BuildMaster.Web.Controls.Extensions.EventListenerEditorBase
    {
        private RadioButtonList rblBehavior;

        public override void BindToForm(EventListenerBase extension)
        {
            var ext = (ApprovalRequiredEventListener)extension;
            // The enum's ToString gives its member name, which matches one of the item values. The
            // field is assigned only in CreateChildControls, so that method must have run first.
            this.rblBehavior.SelectedValue = ext.Behavior.ToString();
        }

        public override EventListenerBase CreateFromForm()
        {
            return new ApprovalRequiredEventListener
            {
                Behavior = (ApprovalRequiredEventListener.EmailBehavior)Enum.Parse(typeof(ApprovalRequiredEventListener.EmailBehavior), this.rblBehavior.SelectedValue)
            };
        }

        protected override void CreateChildControls()
        {
            this.rblBehavior = new RadioButtonList();
            this.rblBehavior.Items.Add(new ListItem("Notify all users whose approval is required in addition to the email addresses specified above", ApprovalRequiredEventListener.EmailBehavior.AllUsers.ToString()));
            this.rblBehavior.Items.Add(new ListItem("Notify only users whose approval is required if that user's email address is specified above", ApprovalRequiredEventListener.EmailBehavior.FilteredUsers.ToString()));
            this.rblBehavior.Items.Add(new ListItem("Notify only specified email addresses above regardless of whether or not they can approve the promotion", ApprovalRequiredEventListener.EmailBehavior.SpecifiedUsers.ToString()));
            // AllUsers is preselected, so a form that was never bound to a stored listener still
            // posts a value Enum.Parse accepts.
            this.rblBehavior.SelectedValue = ApprovalRequiredEventListener.EmailBehavior.AllUsers.ToString();

            this.Controls.Add(new SlimFormField("Email behavior:", this.rblBehavior));
        }
    }
}
