/*
 * Web form editor for ExecuteStatementAction that adds one required multi-line statement box to
 * the base database editor's fields. BindToForm fills the box from a saved action, and
 * CreateFromForm2 reads it back into a new action.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Html;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class ExecuteStatementActionEditor : DatabaseBaseActionEditorBase
    {
        private ValidatingTextBox txtStatement;

        public override void BindToForm(ActionBase action)
        {
            base.BindToForm(action);
            this.txtStatement.Text = ((ExecuteStatementAction)action).Statement;
        }

        protected override DatabaseBaseAction CreateFromForm2()
        {
            return new ExecuteStatementAction
            {
                Statement = this.txtStatement.Text
            };
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Required makes the form's validation reject an empty statement. The box is
            // multi-line and 400 high.
            this.txtStatement = new ValidatingTextBox
            {
                Required = true,
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Height = 400
            };

            this.Controls.Add(new SlimFormField("Statement:", this.txtStatement));
        }
    }
}
