// Plain stand-in of the host's recipe SDK (Privobex.BuildMaster.Extensibility.Recipes): not the real server. A recipe
// is read back from its editor and run once; a recipe that creates an application runs after the server has created it.
namespace Privobex.BuildMaster.Extensibility.Recipes
{
    public enum RecipeScopes { None, Application, Global }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class RecipePropertiesAttribute : Attribute
    {
        public RecipePropertiesAttribute(string name, string description, RecipeScopes scope)
        {
            this.Name = name;
            this.Description = description;
            this.Scope = scope;
        }

        public string Name { get; }
        public string Description { get; }
        public RecipeScopes Scope { get; }
    }

    public abstract partial class RecipeBase
    {
        /// <summary>Where the server sends the user once the recipe has run.</summary>
        public virtual string RedirectUrl => null;

        public abstract void Execute();
    }

    public partial interface IApplicationRecipe
    {
        int ApplicationId { get; set; }
    }

    /// <summary>A recipe that the server runs on an application it creates first, from these values.</summary>
    public partial interface IApplicationCreatingRecipe : IApplicationRecipe
    {
        string ApplicationName { get; set; }
        string ApplicationGroup { get; set; }
    }

    public partial interface IExtendedApplicationCreatingRecipe : IApplicationCreatingRecipe
    {
        string ReleaseNumberScheme { get; set; }
    }
}
