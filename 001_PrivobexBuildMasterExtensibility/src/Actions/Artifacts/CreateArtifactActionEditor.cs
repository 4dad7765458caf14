/*
 * Web form editor for CreateArtifactAction that builds a name box and a legacy-path checkbox,
 * copies a saved action's values into them, and builds a new action from them on save. A
 * validation hook rejects names containing characters not allowed in file names before the action
 * is stored.
 */
using System;
using System.IO;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    internal sealed class CreateArtifactActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtArtifactName;
        private CheckBox chkUseLegacyStoragePath;

        public CreateArtifactActionEditor()
        {
            this.ValidateBeforeSave += this.CreateArtifactActionEditor_ValidateBeforeSave;
        }

        /// <summary>
        /// Shows the base editor's source directory and server pickers, relabelled for the "from"
        /// side.
        /// </summary>
        public override bool DisplaySourceDirectory => true;
        public override string SourceDirectoryLabel => "From directory:";

        public override string ServerLabel => "From server:";

        protected override void CreateChildControls()
        {
            // Defaults the name to the plan's deployable name, which BindToForm overwrites when an
            // existing action is edited; input is capped at 50 characters and cannot be empty.
            this.txtArtifactName = new ValidatingTextBox
            {
                MaxLength = 50,
                Text = this.Plan.Deployable_Name,
                Required = true
            };

            this.chkUseLegacyStoragePath = new CheckBox { Text = "Use legacy storage path" };

            this.Controls.Add(
                new SlimFormField("Artifact name:", this.txtArtifactName),
                new SlimFormField("Options:", this.chkUseLegacyStoragePath)
                {
                    HelpText = new LiteralHtml("See <a href=\"https://vendor.example/support/kb/1133#legacy-storage-paths\">KB#1133</a> for information about legacy paths.")
                }
            );
        }

        public override void BindToForm(ActionBase extension)
        {
            // Controls are created lazily in CreateChildControls, so they are ensured first;
            // otherwise the assignments below would hit null fields.
            this.EnsureChildControls();

            var e = (CreateArtifactAction)extension;

            this.txtArtifactName.Text = e.ArtifactName;
            this.chkUseLegacyStoragePath.Checked = e.UseLegacyStoragePath;
        }
        public override ActionBase CreateFromForm()
        {
            // Ensures the controls exist before reading them, for the same reason as in
            // BindToForm.
            this.EnsureChildControls();

            var dep = new CreateArtifactAction();
            dep.ArtifactName = this.txtArtifactName.Text;
            dep.UseLegacyStoragePath = this.chkUseLegacyStoragePath.Checked;

            return dep;
        }

        private void CreateArtifactActionEditor_ValidateBeforeSave(object sender, ValidationEventArgs<ActionBase> e)
        {
            // Any character from Path.GetInvalidFileNameChars, such as '/', marks the save as an
            // error, and the message lists the full set.
            if (this.txtArtifactName.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                e.ValidLevel = ValidationLevel.Error;
                e.Message = "Artifact Name cannot contain invalid file name characters: " + new string(Path.GetInvalidFileNameChars());
            }
        }
    }
}
