/*
 * Web form editor for AppendIssueDescriptionAction. CreateChildControls creates the two text
 * boxes, BindToForm copies a saved action's values into them, and CreateFromForm builds a new
 * action from their text. The last two rely on the boxes already existing, so the controls must be
 * created first.
 */
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    /// <summary>
    /// Custom editor for the <see cref="AppendIssueDescriptionAction"/> class.
    /// </summary>
    internal sealed class AppendIssueDescriptionActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtTextToAppend;
        private ValidatingTextBox txtStatusFilter;

        /// <summary>
        /// Creates child controls that are displayed in the action editor.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The comment is required and limited to 255 characters, entered in a five-row
            // multiline box.
            this.txtTextToAppend = new ValidatingTextBox
            {
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Rows = 5,
                MaxLength = 255,
                Required = true
            };
            // Optional. Left empty, it lets the action comment on issues of every status.
            this.txtStatusFilter = new ValidatingTextBox
            {
                Required = false,
                MaxLength = 100,
                DefaultText = "Any status"
            };

            this.Controls.Add(
                new SlimFormField("Status filter:", this.txtStatusFilter)
                {
                    HelpText = "By default, all issues for the current release will have a comment added to them. If a filter is specified, only issues currently in that status will have a comment added."
                },
                new SlimFormField("Comment:", this.txtTextToAppend)
            );
        }

        public override void BindToForm(ActionBase extension)
        {
            // The cast throws if an action of any other type is passed in.
            var typedExtension = (AppendIssueDescriptionAction)extension;

            this.txtTextToAppend.Text = typedExtension.TextToAppend;
            this.txtStatusFilter.Text = typedExtension.StatusFilter;
        }
        public override ActionBase CreateFromForm()
        {
            // Returns a new instance rather than updating the bound one, with both values taken
            // directly from the boxes.
            return new AppendIssueDescriptionAction
            {
                TextToAppend = this.txtTextToAppend.Text,
                StatusFilter = this.txtStatusFilter.Text
            };
        }
    }
}
