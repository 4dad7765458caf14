/*
 * Builds the shared web form for create-build and promote-build actions and moves values between
 * it and a CreateOrPromoteBuildActionBase. CreateChildControls must have run before values move in
 * either direction, so BindToForm and CreateFromForm call EnsureChildControls first. Subclasses
 * add their own fields through BindToForm2 and CreateFromForm2. Which fields show depends on
 * whether the editor is a CreateNewBuildActionEditor: the environment fields and force option
 * appear only in promote mode, and each mode shows its own "fail if cannot" checkbox. Radio groups
 * pick the target applications and release filter, with -1 and null meaning "not chosen".
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    internal abstract class CreateOrPromoteBuildActionEditorBase : ActionEditorBase
    {
        protected SelectList ddlOtherApplicationId;
        protected Privobex.Web.Controls.ValidatingTextBox ddlFromEnvironmentId;
        protected Privobex.Web.Controls.ValidatingTextBox ddlToEnvironmentId;
        protected DropDownList ddlApplicationGroupId;
        protected CheckBox chkFailIfCannotPromote;
        protected CheckBox chkFailIfCannotCreate;
        protected CheckBox chkFailIfExecutionFail;
        protected CheckBox chkWaitUntilExecutionCompletes;
        protected CheckBox chkForcePromotion;
        protected RadioButton rbSpecificApplication;
        protected RadioButton rbApplicationGroup;
        protected RadioButton rbAllDependentApplications;
        protected RadioButton rbSpecificRelease;
        protected RadioButton rbAllReleases;
        protected TextBox txtReleaseNumber;
        protected TextBox txtVariables;

        /// <summary>
        /// CreateFromForm2 supplies the concrete action that CreateFromForm then fills with shared
        /// settings; BindToForm2 loads subclass-specific fields before the shared ones are bound.
        /// </summary>
        protected abstract CreateOrPromoteBuildActionBase CreateFromForm2();
        protected abstract void BindToForm2(CreateOrPromoteBuildActionBase action);

        public CreateOrPromoteBuildActionEditorBase()
        {
        }

        /// <summary>
        /// Create versus promote mode is decided by the runtime type, and the form below hides or
        /// shows fields by it.
        /// </summary>
        private Boolean IsCreate => this is CreateNewBuildActionEditor;

        protected override void CreateChildControls()
        {
            rbSpecificApplication = new RadioButton { Text = "Single application:", GroupName = "Application" };
            rbApplicationGroup = new RadioButton { Text = "All in group:", GroupName = "Application" };
            rbAllDependentApplications = new RadioButton { Text = "All applications with dependent releases", GroupName = "Application" };
            // Lists every application except the one this action belongs to, sorted by name, each
            // keyed by its ID as text.
            ddlOtherApplicationId = new SelectList(DB.Applications_GetApplications(null, null)
                                                     .Where(a => a.Application_Id != this.ApplicationId)
                                                     .OrderBy(a => a.Application_Name)
                                                     .Select(a => new SelectListItem(a.Application_Name, a.Application_Id.ToString()))
            );
            ddlApplicationGroupId = new DropDownList { Width = Unit.Percentage(95) };
            // A blank entry with value "0" comes first; the group picker is shown only when at
            // least one real group follows it.
            ddlApplicationGroupId.Items.Add(new ListItem("", "0"));
            ddlApplicationGroupId.Items.AddRange(DB.ApplicationGroups_GetApplicationGroups().Select(g => new ListItem(g.ApplicationGroup_Name, g.ApplicationGroup_Id.ToString())).ToArray());

            rbSpecificRelease = new RadioButton { Text = "Releases with number:", GroupName = "Release" };
            rbAllReleases = new RadioButton { Text = "All releases", GroupName = "Release" };
            txtReleaseNumber = new TextBox { Width = Unit.Percentage(95) };

            txtVariables = new TextBox { Width = Unit.Percentage(95), TextMode = TextBoxMode.MultiLine, Rows = 4 };

            ddlFromEnvironmentId = new Privobex.Web.Controls.ValidatingTextBox();
            ddlToEnvironmentId = new Privobex.Web.Controls.ValidatingTextBox(); 

            chkFailIfCannotCreate = new CheckBox { Text = "Fail if build cannot be created", Checked = true };
            chkFailIfCannotPromote = new CheckBox { Checked = true, Text = "Fail if build cannot be promoted" };
            chkFailIfExecutionFail = new CheckBox { Text = "Fail if build execution fails", Checked = true };
            chkWaitUntilExecutionCompletes = new CheckBox { Text = "Wait until execution completes", Checked = true };
            chkForcePromotion = new CheckBox { Checked = false, Text = "Force promotion, bypassing workflow rules and approvals" };

            var isCreate = this.IsCreate;

            this.Controls.Add(
                new SlimFormField("Build:",
                    new Div(
                        rbSpecificApplication,
                        new Div() { Style = "height: 5px;" },
                        new Div(this.ddlOtherApplicationId) { Style = "margin-left: 3px;" },
                        new Div() {Style = "height: 5px;"},
                        this.rbApplicationGroup,
                        new Div() {Style = "height: 5px;"},
                        new Div(this.ddlApplicationGroupId) {Style = "margin-left: 3px;", Visible = ddlApplicationGroupId.Items.Count > 1},
                        new Div() {Style = "height: 5px;"},
                        this.rbAllDependentApplications
                    )
                ),
                new SlimFormField("Release filter:",
                    new Div(
                        rbSpecificRelease,
                        new Div() { Style = "height: 5px;" },
                        new Div(this.txtReleaseNumber) { Style = "margin-left: 3px;" },
                        new Div() { Style = "height: 5px;" },
                        this.rbAllReleases
                    )
                )
                {
                    HelpText = "When set, only releases matching the specified release number will be matched. "
                               + "If \"All\" and  \"All dependencies\" is selected, then only applications with dependent releases will be selected."
                },
                new SlimFormField("From environment:", this.ddlFromEnvironmentId)
                {
                    Visible = !isCreate
                },
                new SlimFormField("To environment:", new Div(this.ddlToEnvironmentId), new Div(this.chkForcePromotion))
                {
                    Visible = !isCreate
                },
                new SlimFormField("Variables:", this.txtVariables)
                {
                    HelpText = new LiteralHtml("Enter variable values as Name=Value pairs separated by a newline; for example:<br />Var1=Some Value<br />Var2=$VarFromThisApp")
                },
                new SlimFormField("Execution options:", 
                    new Div(this.chkFailIfCannotCreate) { Visible = isCreate },
                    new Div(this.chkFailIfCannotPromote) { Visible = !isCreate },
                    new Div(
                        this.chkWaitUntilExecutionCompletes,
                        new RenderJQueryDocReadyDelegator(w => {
                            // The client-side script ties the execution-failure option to waiting:
                            // checking "Wait" enables and checks "Fail if build execution fails",
                            // and unchecking disables and clears it. It runs only on click, so the
                            // state bound when the page loads is not adjusted.
                            w.WriteLine("$('#" + chkWaitUntilExecutionCompletes.ClientID + "').click(function(){");
                            w.WriteLine("  if ($(this).is(':checked'))");
                            w.WriteLine("    $('#" + chkFailIfExecutionFail.ClientID + "').removeAttr('disabled').attr('checked','checked');");
                            w.WriteLine("  else");
                            w.WriteLine("    $('#" + chkFailIfExecutionFail.ClientID + "').attr('disabled','disabled').removeAttr('checked');");
                            w.WriteLine("});");
                        })
                    ),
                    new Div(this.chkFailIfExecutionFail)
                )
            );
        }

        /// <summary>
        /// Sealed so every subclass binds the shared fields the same way; the subclass part runs
        /// first through BindToForm2.
        /// </summary>
        public sealed override void BindToForm(ActionBase _action)
        {
            this.EnsureChildControls();

            var action = (CreateOrPromoteBuildActionBase)_action;

            this.BindToForm2(action);

            this.chkFailIfExecutionFail.Checked = action.FailIfExecutionFail;
            this.chkForcePromotion.Checked = action.ForcePromotion;
            this.chkWaitUntilExecutionCompletes.Checked = action.WaitUntilExecutionCompletes;

            // An empty release number maps back to "All releases", matching how IsReleaseIncluded
            // treats it.
            if (string.IsNullOrEmpty(action.ReleaseNumber))
            {
                this.rbAllReleases.Checked = true;
            }
            else
            {
                this.rbSpecificRelease.Checked = true;
                this.txtReleaseNumber.Text = action.ReleaseNumber;
            }

            // The application choice is read in priority order: a positive application ID, then a
            // positive group ID, otherwise all dependent applications. For example,
            // OtherApplicationId -1 with ApplicationGroupId 0 shows "All applications with
            // dependent releases".
            if (action.OtherApplicationId > 0)
            {
                this.rbSpecificApplication.Checked = true;
                this.ddlOtherApplicationId.SelectedValue = action.OtherApplicationId.ToString();
            }
            else if(action.ApplicationGroupId > 0)
            {
                this.rbApplicationGroup.Checked = true;
                // The group is selected only if it is still listed, because setting SelectedValue
                // to a value that is not in the list throws.
                if (this.ddlApplicationGroupId.Items.FindByValue(action.ApplicationGroupId.ToString()) != null)
                    this.ddlApplicationGroupId.SelectedValue = action.ApplicationGroupId.ToString();
            }
            else
            {
                this.rbAllDependentApplications.Checked = true;
            }

            this.txtVariables.Text = CreateOrPromoteBuildActionBase.DeserializeVariablesFromXml(action.VariablesXml);
    }

        public override ActionBase CreateFromForm()
        {
            this.EnsureChildControls();

            // Values for options that were not chosen stay null or -1, so BindToForm, which looks
            // for a non-empty release and positive IDs, restores the same choices.
            string releaseNumber = null;
            if (this.rbSpecificRelease.Checked)
                releaseNumber = this.txtReleaseNumber.Text;
            int otherApplicationId = -1;
            if (this.rbSpecificApplication.Checked)
                otherApplicationId = int.Parse(this.ddlOtherApplicationId.SelectedValue);
            int applicationGroupId = -1;
            if (this.rbApplicationGroup.Checked)
                applicationGroupId = int.Parse(this.ddlApplicationGroupId.SelectedValue);

            var action = this.CreateFromForm2();
            action.FailIfExecutionFail = this.chkFailIfExecutionFail.Checked;
            action.ForcePromotion = this.chkForcePromotion.Checked;
            action.OtherApplicationId = otherApplicationId;
            action.ApplicationGroupId = applicationGroupId;
            action.WaitUntilExecutionCompletes = this.chkWaitUntilExecutionCompletes.Checked;
            action.ReleaseNumber = releaseNumber;
            // This is null when the box holds no Name=Value lines.
            action.VariablesXml = CreateOrPromoteBuildActionBase.SerializeVariablesToXml(this.txtVariables.Text);

            return action;
        }
    }
}
