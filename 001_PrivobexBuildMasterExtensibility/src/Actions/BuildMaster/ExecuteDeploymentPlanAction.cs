/*
 * Describes a step that runs a different deployment plan, identified by DeploymentPlanId, which is
 * chosen in ExecuteDeploymentPlanActionEditor. The action cannot run on its own: Execute always
 * throws NotSupportedException.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    [DisplayName("Execute Deployment Plan")]
    [Description("Executes another deployment plan as part of this deployment.")]
    [Tag("buildmaster")]
    [CustomEditor(typeof(ExecuteDeploymentPlanActionEditor))]
    public sealed class ExecuteDeploymentPlanAction : ActionBase
    {
        [Persistent]
        public int DeploymentPlanId { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            // Any failure to look the plan up, such as First finding no plans, is swallowed. The
            // description then falls back to the numeric ID, for example "#12".
            string planName = null;
            try
            {
                planName = DB.Plans_GetDeploymentPlan(this.DeploymentPlanId, null).DeploymentPlans.First().DeploymentPlan_Name;
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(planName))
            {
                return new ExtendedRichDescription(
                    new RichDescription("Execute ", new Hilite(planName), " Deployment Plan")
                );
            }
            else
            {
                return new ExtendedRichDescription(
                    new RichDescription("Execute Deployment Plan ", new Hilite("#" + this.DeploymentPlanId))
                );
            }
        }

        protected override void Execute()
        {
            throw new NotSupportedException("This action is not intended to be executed directly.");
        }
    }
}
