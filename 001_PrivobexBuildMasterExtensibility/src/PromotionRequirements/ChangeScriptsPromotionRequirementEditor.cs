/*
 * Field-less editor: binding ignores its input, and saving always builds a default change-scripts
 * requirement.
 */
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    public sealed class ChangeScriptsPromotionRequirementEditor
        : PromotionRequirementEditorBase
    {
        public override void BindToForm(PromotionRequirementBase extension)
        {
        }

        public override PromotionRequirementBase CreateFromForm()
        {
            // Each call returns a new instance, unaffected by any earlier binding.
            return new ChangeScriptsPromotionRequirement();
        }
    }
}
