/*
 * Marks agents for update through a global recipe. The editor shows a one-step wizard whose only
 * page says no settings are needed, and CreateFromForm returns a new ForceServerUpdatesRecipe with
 * no properties. Execute walks the servers returned by Environments_GetServers, keeps those whose
 * ServerType_Code equals ServerTypeCodes.Server, and sets each one's status to
 * ServerStatus.ForcingUpdate. The classes share no state beyond the recipe instance the editor
 * creates.
 */
using System.Linq;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Recipes;
using static Privobex.Util;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    /// <summary>
    /// Both wizard flags are fixed at true, so the recipe is edited through the steps from
    /// GetWizardStepsControl, with earlier steps hidden.
    /// </summary>
    public sealed class ForceServerUpdatesRecipeEditor : RecipeEditorBase
    {
        public override bool DisplayAsWizard
        {
            get { return true; }
        }

        public override bool HidePreviousWizardSteps
        {
            get { return true; }
        }

        public override RecipeWizardSteps GetWizardStepsControl()
        {
            return new ForceServerUpdatesWizardSteps();
        }

        public override RecipeBase CreateFromForm()
        {
            return new ForceServerUpdatesRecipe();
        }
    }

    public sealed class ForceServerUpdatesWizardSteps : RecipeWizardSteps
    {
        /// <summary>
        /// The only step in WizardStepOrder. Adding a step means creating its field here and
        /// listing it in the array below.
        /// </summary>
        public readonly RecipeWizardStep ForceServerUpdate = new ForceServerUpdateStep("Force Updates");
        public override RecipeWizardStep[] WizardStepOrder
        {
            get
            {
                return new[]
                {
                    this.ForceServerUpdate
                };
            }
        }

        private sealed class ForceServerUpdateStep : RecipeWizardStep
        {
            public ForceServerUpdateStep(string title) : base(title)
            {
            }

            /// <summary>
            /// Renders a plain information box and nothing else, since the recipe has no inputs to
            /// collect.
            /// </summary>
            protected override void CreateChildControls()
            {
                this.Controls.Add(
                   new InfoBox
                   {
                       BoxType = InfoBox.InfoBoxTypes.Plain,
                       Controls = 
                       {
                           new LiteralControl( "This recipe requires no additional configuration.")
                       }
                   }
               );
            }
        }
    }

    [RecipeProperties(
        "Force Agent Updates",
        "Sets the status of all agents to FORCE so that they will be updated.",
        RecipeScopes.Global)]
    [CustomEditor(typeof(ForceServerUpdatesRecipeEditor))]
    public sealed class ForceServerUpdatesRecipe : RecipeBase
    {
        /// <summary>
        /// The page the user is sent to once the recipe runs, where the changed server statuses can
        /// be seen.
        /// </summary>
        public override string RedirectUrl
        {
            get { return "/Administration/Environments/ServerOverview.aspx"; }
        }

        public override void Execute()
        {
            // Servers of any other ServerType_Code are left unchanged. Each matching server is
            // updated by its own stored-procedure call.
            foreach (var server in StoredProcs.Environments_GetServers(YN.No).Execute().Where(s => s.ServerType_Code == ServerTypeCodes.Server))
            {
                StoredProcs.Environments_UpdateServerStatus(server.Server_Id, ServerStatus.ForcingUpdate).ExecuteNonQuery();
            }
        }
    }
}
