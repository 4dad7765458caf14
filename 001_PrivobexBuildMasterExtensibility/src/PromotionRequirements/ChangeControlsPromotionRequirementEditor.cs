/*
 * Form editor that reads and writes no fields; saving yields a default change-controls
 * requirement.
 */
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    public sealed class ChangeControlsPromotionRequirementEditor : PromotionRequirementEditorBase
    {
        public override void BindToForm(PromotionRequirementBase extension)
        {
        }

        public override PromotionRequirementBase CreateFromForm()
        {
            // Each call returns a new instance, and nothing from BindToForm carries over.
            return new ChangeControlsPromotionRequirement();
        }
    }
}
