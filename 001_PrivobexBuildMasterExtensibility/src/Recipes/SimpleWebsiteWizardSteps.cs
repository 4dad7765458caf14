/*
 * Step list for the website wizard: the two inherited application and workflow steps come first,
 * then the three steps declared here, whose panels the editor fills.
 */
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    internal sealed class SimpleWebsiteWizardSteps : RecipeWizardSteps
    {
        public RecipeWizardStep SelectProviderAndPath = new RecipeWizardStep("Select Provider/Path");
        public RecipeWizardStep SelectDeploymentPath = new RecipeWizardStep("Deployment Path");
        public RecipeWizardStep Summary = new RecipeWizardStep("Summary");

        /// <summary>
        /// A new array is built on each read, in the order the wizard walks.
        /// </summary>
        public override RecipeWizardStep[] WizardStepOrder
        {
            get
            {
                return new RecipeWizardStep[]
                {
                    this.SpecifyApplicationProperties,
                    this.SpecifyWorkflowOrder,
                    this.SelectProviderAndPath,
                    this.SelectDeploymentPath,
                    this.Summary
                };
            }
        }
    }
}
