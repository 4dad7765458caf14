/*
 * Edits when an execution-completed listener sends mail, and whether the execution log goes into
 * the body or is attached as a file. CreateChildControls builds two checkboxes and a dropdown, and
 * BindToForm copies a stored listener's settings onto them. CreateFromForm reads the controls back
 * into a new listener. The "failed only" checkbox holds the inverse of NotifyOnSuccess, so both
 * directions negate it.
 */
using System;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    internal sealed class ExecutionCompletedEventListenerEditor : BuildMaster.Web.Controls.Extensions.EventListenerEditorBase
    {
        private CheckBox chkOnlyFailed;
        private CheckBox chkIncludeActionLogInEmailBody;
        private DropDownList ddlAttachmentOptions;

        protected override void CreateChildControls()
        {
            this.chkOnlyFailed = new CheckBox
            {
                Text = "Failed executions only"
            };
            this.chkIncludeActionLogInEmailBody = new CheckBox
            {
                Text = "Include failed action log in email body",
                Checked = true
            };
            this.ddlAttachmentOptions = new DropDownList
            {
                Items =
                {
                    new ListItem("Never"),
                    new ListItem("Always"),
                    new ListItem("Only on Failure", "OnlyOnFailure")
                }
            };

            // The two checkboxes go into the base editor's additional options collection. The
            // attachment dropdown is added separately as its own labelled field.
            this.AdditionalOptionControls.Add(
                new Div(this.chkOnlyFailed),
                new Div(this.chkIncludeActionLogInEmailBody)
            );
            Controls.Add(new SlimFormField("Attach log:", ddlAttachmentOptions)
            {
                HelpText = "The entire execution log will be attached as a file; these can be very large in size."
            });
        }

        public override void BindToForm(EventListenerBase extension)
        {
            var ext = (ExecutionCompletedEventListener)extension;
            this.chkOnlyFailed.Checked = !ext.NotifyOnSuccess;
            this.chkIncludeActionLogInEmailBody.Checked = ext.IncludeActionLogInEmailBody;
            // The enum name must match an item value. "Never" and "Always" use their text as the
            // value. OnlyOnFailure is given explicitly because its display text contains spaces.
            this.ddlAttachmentOptions.SelectedValue = ext.AttachLog.ToString();
        }

        public override EventListenerBase CreateFromForm()
        {
            return new ExecutionCompletedEventListener
            {
                NotifyOnSuccess = !this.chkOnlyFailed.Checked,
                IncludeActionLogInEmailBody = this.chkIncludeActionLogInEmailBody.Checked,
                AttachLog = (ExecutionCompletedEventListener.LogAttachmentOptions)Enum.Parse(typeof(ExecutionCompletedEventListener.LogAttachmentOptions), this.ddlAttachmentOptions.Text)
            };
        }
    }
}
