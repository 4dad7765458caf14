/*
 * Web form editor for DeployArtifactAction that builds a name box and three option checkboxes,
 * maps a saved action into them and back, and validates the name before save. A script emitted on
 * page ready keeps the delete-from-target option off while deploy-as-zip is chosen, which matches
 * the action, since it deletes nothing in zip mode.
 */
using System;
using System.IO;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    internal sealed class DeployArtifactActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtArtifactName;
        private CheckBox chkDeployAsZip;
        /// <summary>
        /// Shown as a positive "delete" choice while the action stores the negation, so BindToForm
        /// and CreateFromForm both invert it.
        /// </summary>
        private CheckBox chkDeleteTarget;
        private CheckBox chkLogIndividualFiles;

        public DeployArtifactActionEditor()
        {
            this.ValidateBeforeSave += this.DeployArtifactActionEditor_ValidateBeforeSave;
        }

        /// <summary>
        /// Shows the target directory and server pickers with "to" labels.
        /// </summary>
        public override bool DisplayTargetDirectory => true;
        public override string TargetDirectoryLabel => "To directory:";

        public override string ServerLabel => "To server:";

        protected override void CreateChildControls()
        {
            // Defaults to the plan's deployable name until BindToForm loads a saved one; the name
            // is required and limited to 50 characters.
            this.txtArtifactName = new ValidatingTextBox
            {
                MaxLength = 50,
                Text = this.Plan.Deployable_Name,
                Required = true
            };
            this.chkDeployAsZip = new CheckBox() { Text = "Deploy as zip file instead of extracting contents" };
            // Starts checked, matching the action's clearTarget default.
            this.chkDeleteTarget = new CheckBox() { Text = "Delete files/directories from target if not present in artifact", Checked = true };
            this.chkLogIndividualFiles = new CheckBox() { Text = "Log individual files/directories" };

            this.Controls.Add(
                new SlimFormField("Artifact name:", this.txtArtifactName),
                new SlimFormField(
                    "Additional Options:",
                    new Div(this.chkDeployAsZip),
                    new Div(this.chkDeleteTarget),
                    new Div(this.chkLogIndividualFiles)
                ),
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // When deploy-as-zip becomes checked, the delete box is unchecked and
                    // disabled; unchecking deploy-as-zip re-enables the box without restoring its
                    // earlier state.
                    w.WriteLine("$('#{0}').change(function() {{", this.chkDeployAsZip.ClientID);
                    w.WriteLine("  if($(this).attr('checked')) {");
                    w.WriteLine("    $('#{0}').removeAttr('checked');", this.chkDeleteTarget.ClientID);
                    w.WriteLine("    $('#{0}').attr('disabled', 'disabled');", this.chkDeleteTarget.ClientID);
                    w.WriteLine("  } else {");
                    w.WriteLine("    $('#{0}').removeAttr('disabled');", this.chkDeleteTarget.ClientID);
                    w.WriteLine("  }");
                    w.WriteLine("});");
                    // Firing change once at page load applies the rule to the initial state, so a
                    // saved action with zip mode on shows the delete box disabled.
                    w.WriteLine("$('#{0}').change();", this.chkDeployAsZip.ClientID);
                })
            );
        }

        public override void BindToForm(ActionBase extension)
        {
            // Controls are built lazily, so they are ensured before being written.
            this.EnsureChildControls();

            var dep = (DeployArtifactAction)extension;
            this.txtArtifactName.Text = dep.ArtifactName;
            this.chkDeployAsZip.Checked = dep.DeployAsZipFile;
            this.chkDeleteTarget.Checked = !dep.DoNotClearTargetDirectory;
            this.chkLogIndividualFiles.Checked = dep.LogIndividualFiles;
        }
        public override ActionBase CreateFromForm()
        {
            this.EnsureChildControls();

            var dep = new DeployArtifactAction();
            dep.ArtifactName = this.txtArtifactName.Text;
            dep.DeployAsZipFile = this.chkDeployAsZip.Checked;
            // A browser does not post a disabled checkbox, so in zip mode this reads as unchecked
            // and stores DoNotClearTargetDirectory as true.
            dep.DoNotClearTargetDirectory = !this.chkDeleteTarget.Checked;
            dep.LogIndividualFiles = this.chkLogIndividualFiles.Checked;

            return dep;
        }

        private void DeployArtifactActionEditor_ValidateBeforeSave(object sender, ValidationEventArgs<ActionBase> e)
        {
            // Same invalid file-name check as DeployArtifactOptions, run at save time so a bad
            // name is reported in the form rather than when the action runs.
            if (this.txtArtifactName.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                e.ValidLevel = ValidationLevel.Error;
                e.Message = "Artifact Name cannot contain invalid file name characters: " + new string(Path.GetInvalidFileNameChars());
            }
        }
    }
}
