/*
 * Editor for ApprovalRequiredTrigger with two drop-downs filled from the database, each led by a
 * "0" item meaning all applications or all environments. BindToForm copies the trigger's
 * ApplicationId and EnvironmentId into the selections, and CreateFromForm parses them back into a
 * new trigger. Both depend on CreateChildControls having created the lists first.
 */
using System;
using System.Data;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Controls;
using System.Web.UI.WebControls;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Plans;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.Approvals
{
    internal sealed class ApprovalRequiredTriggerEditor : NotifierEditorBase
    {
        private DropDownList ddlApplications;
        private DropDownList ddlEnvironments;

        protected override void CreateChildControls()
        {
            // The base editor adds its own controls before the filter group is appended.
            base.CreateChildControls();

            this.ddlApplications = new DropDownList();
            // "0" is the all-applications value, and the trigger's ToString reads 0 the same way.
            this.ddlApplications.Items.Add(new ListItem("(all applications)", "0"));
            foreach (DataRow row in Privobex.BuildMaster.Data.StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows)
            {
                this.ddlApplications.Items.Add(new ListItem(row["Application_Name"].ToString(), row["Application_Id"].ToString()));
            }

            // Environments follow the same pattern, with "0" meaning all environments.
            this.ddlEnvironments = new DropDownList();
            this.ddlEnvironments.Items.Add(new ListItem("(all environments)", "0"));
            foreach (DataRow row in Privobex.BuildMaster.Data.StoredProcs.Environments_GetEnvironments(null).ExecuteDataTable().Rows)
            {
                this.ddlEnvironments.Items.Add(new ListItem(row["Environment_Name"].ToString(), row["Environment_Id"].ToString()));
            }

            this.Controls.Add(
                new FormFieldGroup("Filter", "Notification will only be sent under the following conditions.", false,
                    new StandardFormField("Application:", this.ddlApplications),
                    new StandardFormField("Environment:", this.ddlEnvironments)
               )
            );
        }

        public override void BindToForm(NotifierBase extension)
        {
            var trigger = (ApprovalRequiredTrigger)extension;
            // An id no longer listed, such as a deleted application, is added to the list so
            // that it stays selected.
            if (this.ddlApplications.Items.FindByValue(trigger.ApplicationId.ToString()) == null)
                this.ddlApplications.Items.Add(new ListItem(trigger.ApplicationId.ToString(), trigger.ApplicationId.ToString()));
            // An environment id that is no longer listed is likewise added, with its number as the
            // text.
            if (this.ddlEnvironments.Items.FindByValue(trigger.EnvironmentId.ToString()) == null)
                this.ddlEnvironments.Items.Add(new ListItem(trigger.EnvironmentId.ToString(), trigger.EnvironmentId.ToString()));
            // The selections are set after the adds, so each stored id has a matching item.
            this.ddlApplications.SelectedValue = trigger.ApplicationId.ToString();
            this.ddlEnvironments.SelectedValue = trigger.EnvironmentId.ToString();
        }

        public override NotifierBase CreateFromForm()
        {
            // Only the two filter ids are taken from the form; EventOccured fills in the
            // recipients itself when the trigger fires.
            return new ApprovalRequiredTrigger()
            {
                ApplicationId = Util.Int.ParseZ(this.ddlApplications.SelectedValue),
                EnvironmentId = Util.Int.ParseZ(this.ddlEnvironments.SelectedValue)
            };
        }
    }
}
