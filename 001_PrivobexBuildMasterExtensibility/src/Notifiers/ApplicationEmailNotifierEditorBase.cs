using System.Data;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    /// <summary>
    /// Custom editor for email notifiers that additionally allows an application and environment to be selected.
    /// </summary>
    public abstract class ApplicationEmailNotifierEditorBase : EmailNotifierEditorBase

    {
        /// <summary>
        /// Value "0" in either list means no filter, and it is stored on the notifier as 0.
        /// </summary>
        private DropDownList ddlApplications;
        private DropDownList ddlEnvironments;
        private FormFieldGroup ctlFilterGroup;

        /// <summary>
        /// Gets the FormFieldGroup that displays the optional application and environment filters.
        /// </summary>
        protected FormFieldGroup FilterFormFieldGroup
        {
            get
            {
                // Ensures callers get the group even before the page builds the controls.
                this.EnsureChildControls();
                return this.ctlFilterGroup;
            }
        }

        /// <summary>
        /// When overridden in a derived class, returns true if the environment drop-down should be visible.
        /// </summary>
        protected virtual bool ShowEnvironmentsDropDown => true;

        /// <summary>
        /// Creates child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this.ddlApplications = new DropDownList();
            this.ddlApplications.Items.Add(new ListItem("(all applications)", "0"));
            foreach (DataRow row in StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows)
                this.ddlApplications.Items.Add(new ListItem(row["Application_Name"].ToString(), row["Application_Id"].ToString()));

            this.ddlEnvironments = new DropDownList();
            this.ddlEnvironments.Items.Add(new ListItem("(all environments)", "0"));
            foreach (DataRow row in StoredProcs.Environments_GetEnvironments(null).ExecuteDataTable().Rows)
                this.ddlEnvironments.Items.Add(new ListItem(row["Environment_Name"].ToString(), row["Environment_Id"].ToString()));

            this.ctlFilterGroup = new FormFieldGroup("Filter", "Notification will only be sent under the following conditions.", false,
                new StandardFormField("Application:", this.ddlApplications),
                new StandardFormField("Environment:", this.ddlEnvironments) { Visible = this.ShowEnvironmentsDropDown }
            );
            this.Controls.Add(this.ctlFilterGroup);
        }

        public override void BindToForm(NotifierBase extension)
        {
            // The drop-downs must exist before their values are set.
            this.EnsureChildControls();

            var notifier = extension as ApplicationEmailNotifierBase;
            if (notifier == null)
                throw new System.InvalidOperationException("Expected ApplicationEmailNotifierBase instance.");

            // If the stored id no longer appears in the list, for example when the
            // application or environment was deleted, the "0" item stays selected.
            if (this.ddlEnvironments.Items.FindByValue(notifier.EnvironmentId.ToString()) != null)
                this.ddlEnvironments.SelectedValue = notifier.EnvironmentId.ToString();
            if (this.ddlApplications.Items.FindByValue(notifier.ApplicationId.ToString()) != null)
                this.ddlApplications.SelectedValue = notifier.ApplicationId.ToString();

            base.BindToForm(notifier);
        }
        /// <summary>
        /// Creates a new notifier extension from user input.
        /// </summary>
        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            var notifier = base.CreateFromForm() as ApplicationEmailNotifierBase;
            if (notifier == null)
                throw new System.InvalidOperationException("Expected ApplicationEmailNotifierBase instance.");

            // Values always come from the list items, so int.Parse sees only "0" or database ids.
            notifier.EnvironmentId = int.Parse(this.ddlEnvironments.SelectedValue);
            notifier.ApplicationId = int.Parse(this.ddlApplications.SelectedValue);

            return notifier;
        }
    }
}
