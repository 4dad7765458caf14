/*
 * Editor for CloseIssuesAction, which has no settings. It shows an information box, BindToForm
 * ignores the action it is given, and CreateFromForm always returns a fresh action.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    /// <summary>
    /// Custom editor for the <see cref="CloseIssuesAction"/> class.
    /// </summary>
    internal sealed class CloseIssuesActionEditor : ActionEditorBase
    {
        public override void BindToForm(ActionBase extension)
        {
        }
        public override ActionBase CreateFromForm()
        {
            return new CloseIssuesAction();
        }

        protected override void CreateChildControls()
        {
            this.Controls.Add(new InfoBox(InfoBoxType.Information, new P("This action requires no additional configuration.")));
        }
    }
}
