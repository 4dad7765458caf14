/*
 * Web form for creating and editing AutoPromoteBuildTrigger settings. CreateChildControls builds
 * an application list and two environment lists, each headed by an "(any ...)" item with an empty
 * value, plus a multi-line box for variable requirements. BindToForm copies a saved trigger into
 * those controls, and CreateFromForm reads them back into a new trigger; both call
 * EnsureChildControls first so the controls exist. Before saving, a warning is raised when neither
 * environment is chosen.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General
{
    /// <summary>
    /// Linked to the trigger through the CustomEditor attribute on AutoPromoteBuildTrigger.
    /// </summary>
    internal sealed class AutoPromoteBuildTriggerEditor : NotifierEditorBase
    {
        private DropDownList ddlApplication;
        private DropDownList ddlFromEnvironment;
        private DropDownList ddlToEnvironment;
        private TextBox txtVariables;

        public AutoPromoteBuildTriggerEditor()
        {
            // Hooks up the save-time check described at its handler, once per editor instance.
            this.ValidateBeforeSave += AutoPromoteBuildTriggerEditor_ValidateBeforeSave;
        }

        public override void BindToForm(NotifierBase extension)
        {
            // Controls are created on demand, and without this call the lists below could still be
            // null.
            this.EnsureChildControls();

            var trigger = (AutoPromoteBuildTrigger)extension;

            // A null id gives an empty string, which selects the "(any ...)" item whose value is
            // string.Empty.
            // An id no longer in a list, for example after an environment is deactivated, is not
            // selected.
            if (this.ddlApplication.Items.FindByValue(trigger.ApplicationId.ToString()) != null)
                this.ddlApplication.SelectedValue = trigger.ApplicationId.ToString();
            if (this.ddlFromEnvironment.Items.FindByValue(trigger.FromEnvironmentId.ToString()) != null)
                this.ddlFromEnvironment.SelectedValue = trigger.FromEnvironmentId.ToString();
            if (this.ddlToEnvironment.Items.FindByValue(trigger.ToEnvironmentId.ToString()) != null)
                this.ddlToEnvironment.SelectedValue = trigger.ToEnvironmentId.ToString();
            // Shows the stored entries one per line, matching the newline split in CreateFromForm.
            // A null array gives an empty box.
            this.txtVariables.Text = string.Join(Environment.NewLine, trigger.RequiredVariables ?? new string[0]);
        }
        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            var trigger = new AutoPromoteBuildTrigger();

            // Each selected value is either an id string or the empty value of an "(any ...)"
            // item. That empty value is what stands for "no filter" on the trigger.
            trigger.ApplicationId = Util.Int.ParseN(this.ddlApplication.SelectedValue);
            trigger.FromEnvironmentId = Util.Int.ParseN(this.ddlFromEnvironment.SelectedValue);
            trigger.ToEnvironmentId = Util.Int.ParseN(this.ddlToEnvironment.SelectedValue);
            // Blank lines are dropped. Entries are otherwise kept exactly as typed, spaces
            // included, and the trigger matches names on the text before '=' without trimming.
            trigger.RequiredVariables = this.txtVariables.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            return trigger;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this.ddlApplication = new DropDownList();
            // The empty value marks "no filter". Real items use Application_Id as their value so
            // BindToForm can select them by id.
            this.ddlApplication.Items.Add(new ListItem("(any application)", string.Empty));
            foreach (DataRow row in StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows)
            {
                this.ddlApplication.Items.Add(new ListItem(row["Application_Name"].ToString(), row["Application_Id"].ToString()));
            }

            this.ddlFromEnvironment = new DropDownList();
            this.ddlFromEnvironment.Items.Add(new ListItem("(any environment)", string.Empty));
            this.ddlToEnvironment = new DropDownList();
            this.ddlToEnvironment.Items.Add(new ListItem("(any environment)", string.Empty));
            // A single query fills both environment lists, so From and To offer the same choices.
            foreach (DataRow row in StoredProcs.Environments_GetEnvironments(null).ExecuteDataTable().Rows)
            {
                // Only active environments are listed, which is why BindToForm may not find a
                // saved id.
                if (object.Equals(row["Active_Indicator"], Data.Domains.YN.Yes))
                {
                    this.ddlFromEnvironment.Items.Add(new ListItem(row["Environment_Name"].ToString(), row["Environment_Id"].ToString()));
                    this.ddlToEnvironment.Items.Add(new ListItem(row["Environment_Name"].ToString(), row["Environment_Id"].ToString()));
                }
            }

            // Multi-line with no wrapping, so each NAME=VALUE requirement stays on its own line.
            this.txtVariables = new TextBox
            {
                Width = 300,
                Rows = 3,
                TextMode = TextBoxMode.MultiLine,
                Wrap = false
            };

            this.Controls.Add(
                new FormFieldGroup(
                    "Application",
                    "Select the application whose builds are eligible for auto-promotion.",
                    false,
                    new StandardFormField(
                        "Application:",
                        this.ddlApplication
                    )
                ),
                new FormFieldGroup(
                    "Environments",
                    "Select the source and target environments of the auto-promotion.",
                    false,
                    new StandardFormField(
                        "From:",
                        this.ddlFromEnvironment
                    ),
                    new StandardFormField(
                        "To:",
                        this.ddlToEnvironment
                    )
                ),
                new FormFieldGroup(
                    "Variables",
                    "Specify any variable values that are required for the auto-promotion in the form VARIABLE=VALUE (one per line).",
                    false,
                    new StandardFormField(
                        "Required Variable Values:",
                        this.txtVariables
                    )
                )
            );
        }

        /// <summary>
        /// With both lists empty, the trigger follows every workflow step from any environment.
        /// This is raised as a Warning rather than an Error, so, as the message says, the user can
        /// still confirm the save.
        /// </summary>
        private void AutoPromoteBuildTriggerEditor_ValidateBeforeSave(object sender, ValidationEventArgs<NotifierBase> e)
        {
            if (string.IsNullOrEmpty(this.ddlFromEnvironment.SelectedValue) && string.IsNullOrEmpty(this.ddlToEnvironment.SelectedValue))
            {
                e.ValidLevel = ValidationLevel.Warning;
                e.Message = "If From and To environments are not specified, your builds will be automatically promoted through every environment. If this is what you want, click Save to confirm.";
            }
        }
    }
}
