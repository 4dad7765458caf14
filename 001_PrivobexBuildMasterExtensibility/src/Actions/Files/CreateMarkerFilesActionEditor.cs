/*
 * Edits the marker-file action in a web form. CreateChildControls builds a text box for the marker
 * name and a check box for recursion. BindToForm copies a saved action into those controls, and
 * CreateFromForm builds a new action from their current values.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Files
{
    internal sealed class CreateMarkerFilesActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtMarkerFileName;
        private CheckBox chkRecurseSubdirectories;

        protected override void CreateChildControls()
        {
            // The text box shows "Use default" while empty, because an empty name makes the action
            // fall back to "marker".
            this.txtMarkerFileName = new ValidatingTextBox { DefaultText = "Use default" };
            // The box starts checked for a new action; BindToForm replaces this with the saved
            // setting.
            this.chkRecurseSubdirectories = new CheckBox { Text = "Recursively mark all empty subdirectories", Checked = true };

            this.Controls.Add(
                new SlimFormField("Marker file name:", this.txtMarkerFileName),
                new SlimFormField("Recurse subdirectories:", this.chkRecurseSubdirectories)
            );

            base.CreateChildControls();
        }

        public override bool DisplaySourceDirectory
        {
            get { return true; }
        }

        /// <summary>
        /// This assigns to the controls built in CreateChildControls, so those controls must exist
        /// before it runs. The cast fails for any other action type.
        /// </summary>
        public override void BindToForm(ActionBase extension)
        {
            var action = (CreateMarkerFilesAction)extension;
            this.txtMarkerFileName.Text = action.MarkerFileName;
            this.chkRecurseSubdirectories.Checked = action.RecurseSubdirectories;
        }

        public override ActionBase CreateFromForm()
        {
            // An empty name box gives an empty MarkerFileName, which the action replaces with
            // "marker" when it writes files.
            return new CreateMarkerFilesAction
                {
                    MarkerFileName = txtMarkerFileName.Text,
                    RecurseSubdirectories = chkRecurseSubdirectories.Checked
                };
        }
    }
}
