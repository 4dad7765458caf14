// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): a recipe's wizard. The
// server's own first steps take the new application's properties and its workflow's environments in order; the page
// tells the editor as the user leaves each step.
namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class RecipeEditorBase
    {
        public event EventHandler<RecipeWizardStepChangeEventArgs> WizardStepChange;

        /// <summary>Raised by the server's page when the user leaves the step for the next.</summary>
        public void OnWizardStepChange(RecipeWizardStep currentStep) => this.WizardStepChange?.Invoke(this, new RecipeWizardStepChangeEventArgs(currentStep));
    }

    public sealed partial class RecipeWizardStepChangeEventArgs : EventArgs
    {
        public RecipeWizardStepChangeEventArgs(RecipeWizardStep currentStep) => this.CurrentStep = currentStep;

        public RecipeWizardStep CurrentStep { get; }
    }

    public abstract partial class RecipeWizardSteps
    {
        public RecipeWizardStep SpecifyApplicationProperties = new RecipeWizardStep("Application Properties");
        public RecipeWizardStep SpecifyWorkflowOrder = new RecipeWizardStep("Workflow Order");
    }
}
