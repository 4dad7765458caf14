/*
 * Edits an issue tracker promotion requirement whose required statuses appear in one multi-line
 * text box, one status per line. BindToForm joins the status array with newlines. CreateFromForm
 * splits the text back into an array.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    internal sealed class IssueTrackerPromotionRequirementEditor : PromotionRequirementEditorBase
    {
        private ValidatingTextBox txtStatuses;

        public override void BindToForm(PromotionRequirementBase extension)
        {
            var issueTracker = (IssueTrackerPromotionRequirement)extension;
            // A null status array is shown as an empty box instead of failing in string.Join.
            this.txtStatuses.Text = string.Join(Environment.NewLine, issueTracker.RequiredStatuses ?? new string[0]);
        }
        public override PromotionRequirementBase CreateFromForm()
        {
            // The pattern splits on both CRLF and LF, and blank lines stay as empty entries; for
            // example, "open\r\nclosed\r\n" gives ["open", "closed", ""].
            return new IssueTrackerPromotionRequirement
            {
                RequiredStatuses = Regex.Split(this.txtStatuses.Text, "\\r?\\n")
            };
        }

        protected override void CreateChildControls()
        {
            // New requirements start with the single status "closed".
            this.txtStatuses = new ValidatingTextBox
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 5,
                Required = true,
                Text = "closed"
            };

            this.Controls.Add(
                new SlimFormField("Required status:", this.txtStatuses)
                {
                    HelpText = "If an issue can be in more than one status, enter one per line."
                }
            );
        }
    }
}
