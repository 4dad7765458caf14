/*
 * Editor for the empty recipe; all behavior comes from the generic base.
 */
namespace Privobex.BuildMaster.Extensibility.Recipes
{
    internal sealed class EmptyApplicationRecipeEditor : NewApplicationRecipeEditorBase<EmptyApplicationRecipe>
    {
    }
}
