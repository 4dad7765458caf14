/*
 * Web form editor for ChangeIssueStatusAction. CreateChildControls creates the from-status and
 * new-status boxes, and BindToForm and CreateFromForm copy values between those boxes and the
 * action's FromStatus and NewStatus. Controls must exist before either of those two methods is
 * used.
 */
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    /// <summary>
    /// Custom editor for the <see cref="ChangeIssueStatusAction"/> class.
    /// </summary>
    internal sealed class ChangeIssueStatusActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtFromStatus;
        private ValidatingTextBox txtNewStatus;

        /// <summary>
        /// Creates child controls that are displayed in the action editor.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Optional filter. Left empty, the action changes issues of every status.
            this.txtFromStatus = new ValidatingTextBox
            {
                Required = false,
                MaxLength = 100,
                DefaultText = "Any status"
            };
            // The target status is required and limited to 100 characters.
            this.txtNewStatus = new ValidatingTextBox
            {
                Required = true,
                MaxLength = 100
            };
            this.Controls.Add(
                new SlimFormField("Status filter:", this.txtFromStatus)
                {
                    HelpText = "By default, all issues for the current release will be changed to the new status. If a filter is specified, only issues currently in that status will be changed."
                },
                new SlimFormField("Change to status:", this.txtNewStatus)
            );
        }

        public override void BindToForm(ActionBase extension)
        {
            // The cast throws if an action of any other type is passed in.
            var typedExtension = (ChangeIssueStatusAction)extension;

            this.txtFromStatus.Text = typedExtension.FromStatus;
            this.txtNewStatus.Text = typedExtension.NewStatus;
        }
        public override ActionBase CreateFromForm()
        {
            // Builds a new action straight from the box text, with no trimming.
            return new ChangeIssueStatusAction
            {
                FromStatus = this.txtFromStatus.Text,
                NewStatus = this.txtNewStatus.Text
            };
        }
    }
}
