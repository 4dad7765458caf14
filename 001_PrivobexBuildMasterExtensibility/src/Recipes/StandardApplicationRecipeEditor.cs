/*
 * Editor for the standard recipe; the generic base supplies all behavior.
 */
namespace Privobex.BuildMaster.Extensibility.Recipes
{
    internal sealed class StandardApplicationRecipeEditor : NewApplicationRecipeEditorBase<StandardApplicationRecipe>
    {
    }
}
