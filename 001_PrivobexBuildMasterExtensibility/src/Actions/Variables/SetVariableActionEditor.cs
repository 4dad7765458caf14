/*
 * Provides the web form for editing a SetVariableAction. CreateChildControls builds two text
 * boxes, which BindToForm and CreateFromForm copy to and from the action, and a check on the name
 * runs before each save. CreateChildControls has to run before either bind method, since both use
 * the boxes it creates.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.Variables;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.Variables
{
    internal sealed class SetVariableActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtVariableName;
        private ValidatingTextBox txtVariableValue;

        public SetVariableActionEditor()
        {
            // Attached in the constructor so the check runs on every save attempt.
            this.ValidateBeforeSave += this.SetVariableActionEditor_ValidateBeforeSave;
        }

        private void SetVariableActionEditor_ValidateBeforeSave(object sender, ValidationEventArgs<ActionBase> e)
        {
            var context = (SetVariableAction)e.Extension;
            // A name beginning with $ or % is allowed but raises a warning rather than an error.
            // Such a name is resolved at run time to the value of another variable.
            if (context.VariableName.StartsWith("$") || context.VariableName.StartsWith("%"))
            {
                e.ValidLevel = ValidationLevel.Warning;
                e.Message = "Did you really mean to use a variable for the variable name? If so, a variable with the name of the runtime value of $" + context.VariableName + " will be set with the specified value. ";
            }
        }

        public override void BindToForm(ActionBase extension)
        {
            var context = (SetVariableAction)extension;
            this.txtVariableName.Text = context.VariableName;
            this.txtVariableValue.Text = context.VariableValue;
        }
        public override ActionBase CreateFromForm()
        {
            return new SetVariableAction
            {
                VariableName = this.txtVariableName.Text,
                VariableValue = this.txtVariableValue.Text
            };
        }
        protected override void CreateChildControls()
        {
            var autocompleteValues = new string[0];

            if (!DesignMode)
            {
                // Outside the designer, autocomplete offers every declared variable name once,
                // removing duplicates without regard to case and sorting them. In design mode the
                // list stays empty and no database call is made.
                autocompleteValues = DB.Variables_GetVariableDeclarations(null, null, null, null)
                    .Select(v => v.Variable_Name)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v)
                    .ToArray();
            }

            // The 50-character limit applies only to the name; the value box has no length limit.
            this.txtVariableName = new ValidatingTextBox
            {
                MaxLength = 50,
                Required = true,
                AutoCompleteValues = autocompleteValues
            };
            this.txtVariableValue = new ValidatingTextBox
            {
                Required = true,
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Rows = 2
            };
            this.Controls.Add(
                new SlimFormField("Variable name:", this.txtVariableName) { HelpText = "Do not specify this using variable syntax (e.g. $VarName) unless the variable name to set is resolved at execution time." },
                new SlimFormField("New value:", this.txtVariableValue)
            );
        }
    }
}
