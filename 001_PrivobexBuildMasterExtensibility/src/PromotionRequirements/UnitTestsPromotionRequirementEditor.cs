/*
 * Edits a unit test promotion requirement through a single test group name field, which BindToForm
 * fills and CreateFromForm reads back.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    internal sealed class UnitTestsPromotionRequirementEditor : PromotionRequirementEditorBase
    {
        private ValidatingTextBox txtGroupName;

        public override void BindToForm(PromotionRequirementBase extension)
        {
            var unitTests = (UnitTestsPromotionRequirement)extension;
            this.txtGroupName.Text = unitTests.TestGroupName;
        }
        public override PromotionRequirementBase CreateFromForm()
        {
            return new UnitTestsPromotionRequirement
            {
                TestGroupName = this.txtGroupName.Text
            };
        }

        protected override void CreateChildControls()
        {
            // Unlike the other editors' main fields, this box is not marked Required and carries
            // "all" as its DefaultText.
            this.txtGroupName = new ValidatingTextBox { DefaultText = "all" };
            this.Controls.Add(new SlimFormField("Unit test group:", this.txtGroupName));
        }
    }
}
