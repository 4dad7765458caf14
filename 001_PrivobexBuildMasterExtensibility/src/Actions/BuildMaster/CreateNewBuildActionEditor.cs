/*
 * Provides the form editor for the create-build action. It refuses to create the action unless the
 * user holds the system-level Builds_CreateBuild task, and it builds the action from the radio
 * buttons so that only the chosen target gets a real value. The two form hooks carry only the
 * FailIfCannotCreate checkbox.
 */
using Privobex.Serialization;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    /// <summary>
    /// Editor for the <see cref="CreateNewBuildAction"/> action.
    /// </summary>
    internal sealed class CreateNewBuildActionEditor : CreateOrPromoteBuildActionEditorBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateNewBuildActionEditor"/> class
        /// </summary>
        public CreateNewBuildActionEditor()
        {
            this.ValidateBeforeCreate += (s, e) =>
                {
                    // Passing null for every scope argument checks the task at system level, which
                    // matches the message.
                    if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_CreateBuild, null, null, null, null))
                    {
                        e.ValidLevel = ValidationLevel.Error;
                        e.Message = "You do not have the Builds_CreateBuild privilege at the system-level, and cannot use this action.";
                    }
                };
        }

        /// <summary>
        /// The cast throws if this is handed an action of any other type.
        /// </summary>
        protected override void BindToForm2(CreateOrPromoteBuildActionBase action)
        {
            this.chkFailIfCannotCreate.Checked = ((CreateNewBuildAction)action).FailIfCannotCreate;
        }

        protected override CreateOrPromoteBuildActionBase CreateFromForm2()
        {
            return new CreateNewBuildAction()
            {
                FailIfCannotCreate = this.chkFailIfCannotCreate.Checked
            };
        }

        /// <summary>
        /// Sets every property itself rather than going through CreateFromForm2.
        /// </summary>
        public override ActionBase CreateFromForm()
        {
            // Makes sure the child controls exist before their values are read.
            this.EnsureChildControls();

            string releaseNumber = null;
            if (this.rbSpecificRelease.Checked) releaseNumber = this.txtReleaseNumber.Text;

            // -1 marks the source as not chosen; Execute tests for values greater than zero.
            int otherApplicationId = -1;
            // int.Parse throws if the selected value is not an integer.
            if (this.rbSpecificApplication.Checked) otherApplicationId = int.Parse(this.ddlOtherApplicationId.SelectedValue);
            int appGroupId = -1;
            if (this.rbApplicationGroup.Checked) appGroupId = int.Parse(this.ddlApplicationGroupId.SelectedValue);

            return new CreateNewBuildAction
            {
                FailIfCannotCreate = this.chkFailIfCannotCreate.Checked,
                FailIfExecutionFail = this.chkFailIfExecutionFail.Checked,
                ForcePromotion = this.chkForcePromotion.Checked,
                OtherApplicationId = otherApplicationId,
                ApplicationGroupId = appGroupId,
                WaitUntilExecutionCompletes = this.chkWaitUntilExecutionCompletes.Checked,
                ReleaseNumber = releaseNumber,
                VariablesXml = CreateOrPromoteBuildActionBase.SerializeVariablesToXml(this.txtVariables.Text)
            };
        }
    }
}
