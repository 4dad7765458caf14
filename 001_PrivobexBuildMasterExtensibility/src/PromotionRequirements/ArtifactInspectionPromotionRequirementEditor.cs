/*
 * Edits an artifact inspection promotion requirement through a web form. CreateChildControls
 * builds four labelled fields. BindToForm copies a requirement's artifact name, file name, search
 * text and only-if-exists flag into those fields, and CreateFromForm reads them back into a new
 * requirement. Both methods use the fields that CreateChildControls assigns, so the child controls
 * must exist before either is called.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    internal sealed class ArtifactInspectionPromotionRequirementEditor : PromotionRequirementEditorBase
    {
        private ValidatingTextBox txtArtifact;
        private ValidatingTextBox txtFileName;
        private TextBox txtSearchString;
        private CheckBox chkRequireOnlyIfArtifactExists;

        public override void BindToForm(PromotionRequirementBase extension)
        {
            // The cast throws InvalidCastException if any other requirement type is passed in.
            var inspectionRequirement = (ArtifactInspectionPromotionRequirement)extension;

            this.txtArtifact.Text = inspectionRequirement.ArtifactName;
            this.txtFileName.Text = inspectionRequirement.FileName;
            this.txtSearchString.Text = inspectionRequirement.TextMatch;
            this.chkRequireOnlyIfArtifactExists.Checked = inspectionRequirement.RequireOnlyIfArtifactExists;
        }
        public override PromotionRequirementBase CreateFromForm()
        {
            return new ArtifactInspectionPromotionRequirement
            {
                ArtifactName = this.txtArtifact.Text,
                FileName = this.txtFileName.Text,
                TextMatch = this.txtSearchString.Text,
                RequireOnlyIfArtifactExists = this.chkRequireOnlyIfArtifactExists.Checked
            };
        }

        protected override void CreateChildControls()
        {
            this.txtArtifact = new ValidatingTextBox { Required = true };
            this.txtFileName = new ValidatingTextBox { Required = true };
            // Unlike the artifact and file name boxes, the search string is not marked Required,
            // so an empty value can be saved.
            this.txtSearchString = new ValidatingTextBox();
            // The option starts checked, so a new requirement has RequireOnlyIfArtifactExists set
            // to true unless the user clears it.
            this.chkRequireOnlyIfArtifactExists = new CheckBox { Text = "Require for promotion only if Artifact exists", Checked = true };

            this.Controls.Add(
                new SlimFormField("Artifact:", this.txtArtifact),
                new SlimFormField("File name:", this.txtFileName),
                new SlimFormField("Search string:", this.txtSearchString),
                new SlimFormField("Options:", this.chkRequireOnlyIfArtifactExists)
            );
        }
    }
}
