// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of a recipe, shown
// as a form or as a wizard of steps; the server reads the recipe back (CreateFromForm) and checks it before it runs it.
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Recipes;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class RecipeEditorBase : ExtensionEditorBase
    {
        public virtual string ExecuteRecipeButtonText => "Execute Recipe";
        public virtual bool DisplayAsWizard => false;
        public virtual bool HidePreviousWizardSteps => false;
        public virtual RecipeWizardSteps GetWizardStepsControl() => null;
        public abstract RecipeBase CreateFromForm();

        /// <summary>Raised by the server's page with the recipe read back from the form, before it runs it.</summary>
        public event EventHandler<ValidationEventArgs<RecipeBase>> ValidateBeforeSave;

        public ValidationEventArgs<RecipeBase> Validate(RecipeBase recipe)
        {
            var e = new ValidationEventArgs<RecipeBase>(recipe);
            this.ValidateBeforeSave?.Invoke(this, e);
            return e;
        }
    }

    /// <summary>The steps of a recipe's wizard, in order.</summary>
    public abstract partial class RecipeWizardSteps : Control
    {
        public abstract RecipeWizardStep[] WizardStepOrder { get; }

        protected override void CreateChildControls()
        {
            foreach (var step in this.WizardStepOrder)
                this.Controls.Add(step);
        }
    }

    public partial class RecipeWizardStep : Control
    {
        public RecipeWizardStep(string title) => this.Title = title;

        public string Title { get; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<div class=\"wizard-step\"><h2>{System.Web.HttpUtility.HtmlEncode(this.Title)}</h2>");
            this.RenderChildren(writer);
            writer.Write("</div>");
        }
    }
}
