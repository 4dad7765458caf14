/*
 * Web editor for the promote action. It adds permission checks on create and save, disables the
 * force option for users who may not force builds, and moves the fields owned by
 * PromoteBuildAction between the form and the action in BindToForm2 and CreateFromForm2.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.SimplePersistence;
using Privobex.Web.Controls.SimpleProgress;
using Privobex.Web.Handlers;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    internal sealed class PromoteBuildActionEditor : CreateOrPromoteBuildActionEditorBase
    {
        public PromoteBuildActionEditor()
        {
            // Lacking the promote privilege only raises a warning; creation is not blocked here.
            this.ValidateBeforeCreate += (s, e) =>
            {
                if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_PromoteBuild))
                {
                    e.ValidLevel = ValidationLevel.Warning;
                    e.Message = "You do not have the Builds_PromoteBuild privilege for other applications.";
                }
            };
            this.ValidateBeforeSave += (s, e) =>
            {
                var ext = (PromoteBuildAction)e.Extension;
                // The force check returns early, so a user without the force privilege sees that
                // warning instead of the blank-stage note.
                if (ext.ForcePromotion)
                {
                    if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ForceBuild))
                    {
                        e.ValidLevel = ValidationLevel.Warning;
                        e.Message = "You do not have the Builds_ForceBuild privilege for other applications.";
                        return;
                    }
                }

                // Leaving either stage blank gives only an informational note.
                if (string.IsNullOrWhiteSpace(ext.FromStage) || string.IsNullOrWhiteSpace(ext.ToStage))
                {
                    e.ValidLevel = ValidationLevel.Info;
                    e.Message = "A \"From Environment\" or \"To Environment\" has not been selected, which means all active builds will be promoted.";
                }
            };
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Runs after the base call, since this class does not create the checkbox itself, so
            // users without the force privilege see it disabled.
            this.chkForcePromotion.Enabled = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ForceBuild);
        }
        protected override void BindToForm2(CreateOrPromoteBuildActionBase action)
        {
            this.chkFailIfCannotPromote.Checked = ((PromoteBuildAction)action).FailIfCannotPromote;
            // The drop-downs keep their environment-id names but carry stage names as text.
            this.ddlFromEnvironmentId.Text = ((PromoteBuildAction)action).FromStage;
            this.ddlToEnvironmentId.Text = ((PromoteBuildAction)action).ToStage;
        }
        protected override CreateOrPromoteBuildActionBase CreateFromForm2()
        {
            // Only the three promote-specific properties are set here.
            return new PromoteBuildAction
            {
                FailIfCannotPromote = this.chkFailIfCannotPromote.Checked,
                FromStage = ddlFromEnvironmentId.Text,
                ToStage = ddlToEnvironmentId.Text
            };
        }
    }
}
