using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    /// <summary>
    /// Recipe base class that is used for upon application creation recipes.
    /// </summary>
    public abstract class NewApplicationRecipeBase : RecipeBase, IExtendedApplicationCreatingRecipe, IApplicationCreatingRecipe, IApplicationRecipe
    {
        /// <summary>
        /// Gets or sets the id of the application to which the recipe applies.
        /// </summary>
        public int ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the group of the application to which the recipe is applied; may be null.
        /// </summary>
        public string ApplicationGroup { get; set; }

        /// <summary>
        /// Name of the new application; the recipes that create items name their deployable and
        /// action groups after it.
        /// </summary>
        public string ApplicationName { get; set; }
        public bool AutoIncrementReleaseNumber { get; set; }
        /// <summary>
        /// Scheme passed on when a recipe creates its setup release. AutoIncrementReleaseNumber and
        /// BuildNumberScheme are not read by the recipes shown here.
        /// </summary>
        public string ReleaseNumberScheme { get; set; }
        public string BuildNumberScheme { get; set; }
    }
}
