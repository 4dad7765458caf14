/*
 * Builds the configuration form for the execution-completed email notifier by adding a failed-only
 * checkbox and a log-attachment dropdown to the base application email editor's fields.
 * CreateChildControls must run before the binding methods touch these controls, which is why
 * BindToForm and CreateFromForm both call EnsureChildControls first. BindToForm copies a
 * notifier's settings into the controls and CreateFromForm reads them back, and each hands the
 * shared fields to the base editor.
 */
using System;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    /// <summary>
    /// Custom editor for the <see cref="ExecutionCompletedNotifier"/> notifier.
    /// </summary>
    internal sealed class ExecutionCompletedNotifierEditor : ApplicationEmailNotifierEditorBase
    {
        /// <summary>
        /// Checked means success notifications are suppressed, and the value is stored inverted as
        /// NotifyOnSuccess.
        /// </summary>
        private System.Web.UI.WebControls.CheckBox chkOnlyFailed;
        /// <summary>
        /// Item values are enum member names, so they survive a round trip through ToString and
        /// Enum.Parse.
        /// </summary>
        private System.Web.UI.WebControls.DropDownList ddlAttachmentOptions;
        
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this.chkOnlyFailed = new System.Web.UI.WebControls.CheckBox();
            this.chkOnlyFailed.Text = "Failed executions only.";

            // The label is empty because the checkbox shows its own text, and the field sits in
            // the base editor's filter group.
            this.FilterFormFieldGroup.FormFields.Add(
                new StandardFormField(
                    string.Empty, this.chkOnlyFailed
                )
            );

            this.ddlAttachmentOptions = new System.Web.UI.WebControls.DropDownList();
            // Each value is the enum name, for example "OnlyOnFailure", which CreateFromForm
            // parses back into the same member.
            this.ddlAttachmentOptions.Items.Add(new System.Web.UI.WebControls.ListItem("Never", ExecutionCompletedNotifier.LogAttachmentOptions.Never.ToString()));
            this.ddlAttachmentOptions.Items.Add(new System.Web.UI.WebControls.ListItem("Always", ExecutionCompletedNotifier.LogAttachmentOptions.Always.ToString()));
            this.ddlAttachmentOptions.Items.Add(new System.Web.UI.WebControls.ListItem("Only on Failure", ExecutionCompletedNotifier.LogAttachmentOptions.OnlyOnFailure.ToString()));

            this.Controls.Add(
                new FormFieldGroup(
                    "Email Options",
                    "Note that log files can be fairly large in size.",
                    false,
                    new StandardFormField(
                        "Email Full Log as Attachment:",
                        this.ddlAttachmentOptions)
                )
            );
        }

        public override void BindToForm(NotifierBase extension)
        {
            this.EnsureChildControls();

            var notifier = extension as ExecutionCompletedNotifier;
            if (notifier == null) throw new InvalidOperationException("Expected ExecutionCompletedNotifierEditor instance.");

            // This is inverted: a notifier with NotifyOnSuccess false shows the box checked.
            this.chkOnlyFailed.Checked = !notifier.NotifyOnSuccess;
            // Setting SelectedValue to the enum name selects the matching item added in
            // CreateChildControls.
            this.ddlAttachmentOptions.SelectedValue = notifier.AttachLog.ToString();

            base.BindToForm(notifier);
        }

        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            // The base editor creates the instance and fills the shared fields, and this editor
            // then sets only its own two properties.
            var notifier = base.CreateFromForm() as ExecutionCompletedNotifier;
            if (notifier == null) throw new InvalidOperationException("Expected ExecutionCompletedNotifierEditor instance.");

            notifier.NotifyOnSuccess = !this.chkOnlyFailed.Checked;
            notifier.AttachLog = (ExecutionCompletedNotifier.LogAttachmentOptions)Enum.Parse(typeof(ExecutionCompletedNotifier.LogAttachmentOptions), this.ddlAttachmentOptions.SelectedValue);

            return notifier;
        }

        protected override NotifierBase CreateNotifierInstance()
        {
            return new ExecutionCompletedNotifier();
        }
    }
}
