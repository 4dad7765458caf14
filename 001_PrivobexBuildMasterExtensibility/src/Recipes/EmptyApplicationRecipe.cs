/*
 * Recipe that creates an application and nothing more: Execute does no work, and once the
 * application exists the user is sent to its health page by application id.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    [RecipeProperties("Empty Application", "An application with no deployables, deployment plans, workflows, or setup release.", RecipeScopes.None)]
    [CustomEditor(typeof(EmptyApplicationRecipeEditor))]
    public sealed class EmptyApplicationRecipe : NewApplicationRecipeBase
    {
        public override string RedirectUrl => string.Format("/applications/{0}/application-health", this.ApplicationId);

        public override void Execute()
        {
        }
    }
}
