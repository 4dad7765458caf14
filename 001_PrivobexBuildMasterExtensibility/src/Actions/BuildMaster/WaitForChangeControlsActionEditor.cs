/*
 * Form for the wait action with a single group-name text box, which shows "all groups" when empty.
 */
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.SimplePersistence;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    internal sealed class WaitForChangeControlsActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtGroupName;

        /// <summary>
        /// EnsureChildControls comes first in both methods so the text box exists before it is read
        /// or written; a null group name shows as empty.
        /// </summary>
        public override void BindToForm(ActionBase extension)
        {
            this.EnsureChildControls();
            var action = (WaitForChangeControlsAction)extension;
            this.txtGroupName.Text = action.ChangeControlGroupName ?? string.Empty;
        }
        public override ActionBase CreateFromForm()
        {
            this.EnsureChildControls();
            // An empty box yields an empty group name, which the action treats as any group.
            return new WaitForChangeControlsAction
            {
                ChangeControlGroupName = this.txtGroupName.Text
            };
        }

        protected override void CreateChildControls()
        {
            this.txtGroupName = new ValidatingTextBox { DefaultText = "all groups" };
            this.Controls.Add(new SlimFormField("Group name:", this.txtGroupName)
            {
                HelpText = "When specified, only change controls that are in this group will halt the execution."
            });
        }
    }
}
