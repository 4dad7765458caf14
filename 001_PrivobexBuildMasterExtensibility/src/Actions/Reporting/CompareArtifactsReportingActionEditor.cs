/*
 * Edit form for the artifact comparison action, with required artifact and report name boxes and a
 * Release/Build radio list. CreateChildControls must run before BindToForm or CreateFromForm,
 * because those methods use the controls it creates. The radio values are the action's scope
 * constants, so the saved Scope always matches one of Execute's branches.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    internal sealed class CompareArtifactsReportingActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtArtifactName;
        private ValidatingTextBox txtOutputName;
        private RadioButtonList ddlScope;

        protected override void CreateChildControls()
        {
            this.ddlScope = new RadioButtonList();
            // Item text contains markup for a bold label and an indented description; the stored
            // value is just the ReleaseScope constant.
            this.ddlScope.Items.Add(new ListItem("<b>Release</b> <div style=\"margin-left: 20px;\">compares the current artifact to the most recently deployed release</div>", CompareArtifactsReportingAction.ReleaseScope));
            this.ddlScope.Items.Add(new ListItem("<b>Build</b> <div style=\"margin-left: 20px;\">compares the current artifact to the previous build for the current release</div>", CompareArtifactsReportingAction.BuildScope));


            this.txtArtifactName = new ValidatingTextBox() { Required = true };
            this.txtOutputName = new ValidatingTextBox() { Required = true };

            this.Controls.Add(
                new SlimFormField("Artifact name:", this.txtArtifactName),
                new SlimFormField("Report name:", this.txtOutputName),
                new SlimFormField("Report scope:", this.ddlScope));
        }
        public override void BindToForm(ActionBase extension)
        {
            var action = (CompareArtifactsReportingAction)extension;

            this.txtArtifactName.Text = action.ArtifactName;
            this.txtOutputName.Text = action.OutputName;
            // Assigning a value that matches no radio item, for example a hand-edited Scope, makes
            // the list control reject it.
            this.ddlScope.SelectedValue = action.Scope;
        }
        public override ActionBase CreateFromForm()
        {
            // A new action instance is built from the form each time; no settings beyond these
            // three are carried over.
            return new CompareArtifactsReportingAction
            {
                ArtifactName = txtArtifactName.Text,
                OutputName = txtOutputName.Text,
                Scope = ddlScope.SelectedValue
            };
        }
    }
}
