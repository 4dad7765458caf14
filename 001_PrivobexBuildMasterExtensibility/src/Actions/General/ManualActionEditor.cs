/*
 * Edits a manual task action: a task name, a description, one responsible user or group, and
 * whether email notifications are sent. Controls are built in CreateChildControls, filled from a
 * ManualAction in BindToForm, and read back into a new ManualAction in CreateFromForm.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.General
{
    internal sealed class ManualActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtTaskName;
        private ValidatingTextBox txtTaskDescription;
        private PrincipalPicker ctlPrincipal;
        private CheckBox chkSendEmailNotifications;

        protected override void CreateChildControls()
        {
            // The name is required and limited to 50 characters.
            this.txtTaskName = new ValidatingTextBox
            {
                Required = true,
                MaxLength = 50
            };

            this.txtTaskDescription = new ValidatingTextBox
            {
                Required = true,
                Rows = 7,
                TextMode = TextBoxMode.MultiLine
            };
            // The picker takes a single principal, either a user or a group. Its ID is fixed
            // rather than generated, so the value it posts can be looked up by that ID in
            // CreateFromForm.
            this.ctlPrincipal = new PrincipalPicker
            {
                AllowMultiple = false,
                PrincipalTypeFilter = PrincipalPickerFilter.UsersAndGroups,
                ID = "ctlPrincipal",
                UseIDInsteadOfClientIDForJQuerySelector = true
            };
            // The name attribute matches the ID, so the posted form field is keyed "ctlPrincipal",
            // the same key CreateFromForm reads from Request.Form.
            this.ctlPrincipal.Attributes["name"] = "ctlPrincipal";

            // Checked by default for a new action. BindToForm overwrites it with the stored value
            // when an existing action is edited.
            this.chkSendEmailNotifications = new CheckBox
            {
                Checked = true,
                Text = "Send email to notify responsible user or group members of required task"
            };

            this.Controls.Add(
                new SlimFormField("Manual task name:", this.txtTaskName),
                new SlimFormField("Task description:", this.txtTaskDescription)
                {
                    HelpText = "The description should describe what action or actions should be performed by the assigned principal before the action should be marked complete."
                },
                new SlimFormField("Responsible principal:", this.ctlPrincipal),
                new SlimFormField("Additional options:", this.chkSendEmailNotifications)
            );
        }

        public override void BindToForm(ActionBase extension)
        {
            var action = (ManualAction)extension;
            this.txtTaskName.Text = action.TaskName;
            this.txtTaskDescription.Text = action.TaskDescription;
            this.ctlPrincipal.SelectedPrincipal = action.AssignedToPrincipal;
            this.chkSendEmailNotifications.Checked = action.SendEmailNotifications;
        }

        public override ActionBase CreateFromForm()
        {
            // The principal comes from AH.CoalesceString over the picker's SelectedPrincipal and
            // the raw form value posted under the picker's ID. This relies on the fixed ID and
            // name set in CreateChildControls.
            var assignedToPrincipal = AH.CoalesceString(this.ctlPrincipal.SelectedPrincipal, HttpContext.Current.Request.Form[this.ctlPrincipal.ID]);
            return new ManualAction
            {
                TaskName = this.txtTaskName.Text,
                TaskDescription = this.txtTaskDescription.Text,
                AssignedToPrincipal = assignedToPrincipal,
                SendEmailNotifications = this.chkSendEmailNotifications.Checked
            };
        }
    }
}
