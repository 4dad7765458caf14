/*
 * Shared editor for new-application recipes, parameterized by the recipe type it creates. The
 * application count is checked against the license limit twice: once when the editor builds its
 * controls, to show an error box, and again before saving, to block the save.
 */
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    internal abstract class NewApplicationRecipeEditorBase<T> : RecipeEditorBase where T : NewApplicationRecipeBase, new()
    {
        public override string ExecuteRecipeButtonText => "Create Application";

        public NewApplicationRecipeEditorBase()
        {
            this.ValidateBeforeSave += (s, e) =>
            {
                int count = StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows.Count;
                int? max = LicensingInformation.Instance.MaxApplications;
                // max is nullable, so when the license sets no limit the comparison is false and
                // nothing is blocked; with 5 applications and a limit of 5 the save is refused.
                if (count >= max)
                {
                    e.Message = "You have reached the maximum number of applications as permitted by the license.";
                    e.ValidLevel = ValidationLevel.Error;
                }
            };
        }

        public override RecipeBase CreateFromForm()
        {
            // Returns a blank recipe; derived editors such as the website editor fill it in after
            // calling this.
            return new T();
        }

        protected override void CreateChildControls()
        {
            int count = StoredProcs.Applications_GetApplications(null, null).ExecuteDataTable().Rows.Count;
            int? max = LicensingInformation.Instance.MaxApplications;
            if (count >= max)
            {
                this.Controls.Add(
                    new InfoBox
                    {
                        BoxType = InfoBox.InfoBoxTypes.Error,
                        Controls = 
                        {
                            new LiteralControl("You have reached the maximum number of applications as permitted by the license.")
                        }
                    }
                );
            }
        }
    }
}
