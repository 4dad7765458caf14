/*
 * Builds the web form that configures a CloseReleaseNumberTrigger and checks it before saving.
 * CreateChildControls fills two drop-down lists from the database, BindToForm selects a saved
 * trigger's values in them, and CreateFromForm reads the selections back into a new trigger. The
 * handler attached in the constructor runs on ValidateBeforeSave. It rejects a trigger with
 * neither an application nor a group, or with an application whose issue tracker is missing or
 * cannot close release numbers.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using static Privobex.Util;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.IssueTracking
{
    internal sealed class CloseReleaseNumberTriggerEditor : NotifierEditorBase
    {
        private DropDownList ddlApplications;
        private DropDownList ddlApplicationGroups;

        public CloseReleaseNumberTriggerEditor()
        {
            // Attached once per instance, so this check runs whenever the base class raises
            // ValidateBeforeSave for this editor.
            this.ValidateBeforeSave += new EventHandler<ValidationEventArgs<NotifierBase>>(CloseReleaseNumberTriggerEditor_ValidateBeforeSave);
        }

        protected override void CreateChildControls()
        {
            this.ddlApplicationGroups = new DropDownList();
            // Each list starts with a (not specified) item valued "0". CreateFromForm therefore
            // always parses a number, and 0 is the value the trigger treats as no application or
            // group.
            this.ddlApplicationGroups.Items.Add(new ListItem("(not specified)", "0"));
            foreach (DataRow row in StoredProcs.ApplicationGroups_GetApplicationGroups().ExecuteDataTable().Rows)
            {
                this.ddlApplicationGroups.Items.Add(new ListItem(row["ApplicationGroup_Name"].ToString(), row["ApplicationGroup_Id"].ToString()));
            }
            this.ddlApplications = new DropDownList();
            this.ddlApplications.Items.Add(new ListItem("(not specified)", "0"));
            foreach (DataRow row in StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows)
            {
                this.ddlApplications.Items.Add(new ListItem(row["Application_Name"].ToString(), row["Application_Id"].ToString()));
            }

            this.Controls.Add(
                new FormFieldGroup(
                    "Application Group to Monitor",
                    "This trigger will monitor all applications the selected application group; note that each application must have an issue tracker configured.",
                    false,
                    new StandardFormField("Application Group:", this.ddlApplicationGroups)
                )
            );
            this.Controls.Add(
                new FormFieldGroup(
                    "Application to Monitor",
                    "This trigger will monitor the selected application; note that the application must have an issue tracker configured.",
                    false,
                    new StandardFormField("Application:", this.ddlApplications)
                )
            );
        }
        public override void BindToForm(NotifierBase extension)
        {
            // Builds the lists first if they do not exist yet, since the selection below needs
            // their items.
            this.EnsureChildControls();

            var n = (CloseReleaseNumberTrigger)extension;
            // An id no longer in the list, for example after an application is deleted, is not
            // selected.
            if (this.ddlApplications.Items.FindByValue(n.ApplicationId.ToString()) != null)
                this.ddlApplications.SelectedValue = n.ApplicationId.ToString();
            if (this.ddlApplicationGroups.Items.FindByValue(n.ApplicationGroupId.ToString()) != null)
                this.ddlApplicationGroups.SelectedValue = n.ApplicationGroupId.ToString();
        }
        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            // Both ids come straight from the lists, so a trigger may carry an application and a
            // group at the same time.
            return new CloseReleaseNumberTrigger
            {
                ApplicationId = int.Parse(this.ddlApplications.SelectedValue),
                ApplicationGroupId = int.Parse(this.ddlApplicationGroups.SelectedValue)
            };
        }

        private void CloseReleaseNumberTriggerEditor_ValidateBeforeSave(object sender, ValidationEventArgs<NotifierBase> e)
        {
            int applicationId = ((CloseReleaseNumberTrigger)e.Extension).ApplicationId;
            int applicationGroupId = ((CloseReleaseNumberTrigger)e.Extension).ApplicationGroupId;

            // Neither id is at least 1, meaning both lists were left at (not specified).
            if (applicationId < 1 && applicationGroupId < 1)
            {
                e.ValidLevel = ValidationLevel.Error;
                e.Message = "An application or a group must be selected.";
                return;
            }
            else if (applicationId > 0)
            {
                // Only a chosen application is checked for a tracker. A group-only trigger passes
                // without its applications being checked, and at run time those without a tracker
                // are skipped.
                var row = StoredProcs.Applications_GetApplication(applicationId).ExecuteDataRow();

                if (Convert.IsDBNull(row["IssueTracking_Provider_Id"]))
                {
                    e.ValidLevel = ValidationLevel.Error;
                    e.Message = "The selected application does not have an issue tracker associated with it.";
                    return;
                }
                // The provider is created and tested for IReleaseNumberCloser directly. At run
                // time, the trigger instead asks a proxy for the same service through
                // TryGetService.
                if (!(Util.Providers.CreateProviderFromId<IssueTrackingProviderBase>((int)row["IssueTracking_Provider_Id"]) is IReleaseNumberCloser))
                {
                    e.ValidLevel = ValidationLevel.Error;
                    e.Message = "The selected application's issue tracking provider does not support closing release numbers.";
                    return;
                }
            }
        }
    }
}
