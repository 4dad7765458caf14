/*
 * Edits an ExecuteDeploymentPlanAction through one drop-down of deployment plans, sorted by name
 * and keyed by plan ID. The plan list is fetched once, lazily, and is shared by the drop-down and
 * the pre-create check. That check blocks creation with an error when no plans are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    internal sealed class ExecuteDeploymentPlanActionEditor : ActionEditorBase
    {
        /// <summary>
        /// Lazy defers the database call until first use and keeps the result for this editor
        /// instance, so building the list and validating do not query twice.
        /// </summary>
        private Lazy<IEnumerable<DeploymentPlans>> allPlans = new Lazy<IEnumerable<DeploymentPlans>>(() => DB.Plans_GetDeploymentPlans((YNIndicator)YN.No).DeploymentPlans);

        private SelectList ddlPlan;

        public override void BindToForm(ActionBase extension)
        {
            var action = (ExecuteDeploymentPlanAction)extension;
            // This relies on CreateChildControls having already created ddlPlan.
            this.ddlPlan.SelectedValue = action.DeploymentPlanId.ToString();
        }
        public override ActionBase CreateFromForm()
        {
            return new ExecuteDeploymentPlanAction
            {
                DeploymentPlanId = int.Parse(this.ddlPlan.SelectedValue)
            };
        }
        protected override void CreateChildControls()
        {
            this.ddlPlan = new SelectList { ID = "ddlPlan" };
            this.ddlPlan.Items.AddRange(
                allPlans.Value.OrderBy(p => p.DeploymentPlan_Name).Select(p => new SelectListItem(p.DeploymentPlan_Name, p.DeploymentPlan_Id.ToString()))
            );

            this.Controls.Add(
                new SlimFormField("Deployment plan:", this.ddlPlan)
            );
        }
        protected override void OnValidateBeforeCreate(ValidationEventArgs<ActionBase> e)
        {
            if (!this.allPlans.Value.Any())
            {
                e.ValidLevel = ValidationLevel.Error;
                e.Message = "You must have at least one named deployment plan to use this action.";
            }

            base.OnValidateBeforeCreate(e);
        }
    }
}
