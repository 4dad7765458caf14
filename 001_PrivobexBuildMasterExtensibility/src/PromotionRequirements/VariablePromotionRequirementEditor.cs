/*
 * Edits a variable promotion requirement, which is a variable name and the value it must hold,
 * through two required text boxes. CreateChildControls builds the boxes and loads name suggestions
 * from the database. BindToForm and CreateFromForm copy the name and value in and out.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    internal sealed class VariablePromotionRequirementEditor : PromotionRequirementEditorBase
    {
        private ValidatingTextBox txtVariableName;
        private ValidatingTextBox txtVariableValue;

        public override void BindToForm(PromotionRequirementBase extension)
        {
            // The cast throws InvalidCastException for any other requirement type.
            var inspectionRequirement = (VariablePromotionRequirement)extension;

            this.txtVariableName.Text = inspectionRequirement.VariableName;
            this.txtVariableValue.Text = inspectionRequirement.VariableValue;
        }
        public override PromotionRequirementBase CreateFromForm()
        {
            return new VariablePromotionRequirement
            {
                VariableName = this.txtVariableName.Text,
                VariableValue = this.txtVariableValue.Text
            };
        }

        protected override void CreateChildControls()
        {
            // Suggestions come from the variable declarations returned by the query with all four
            // arguments null. They are reduced to names and deduplicated without regard to case,
            // so "Env" and "ENV" produce one entry. The query runs each time the child controls
            // are created.
            this.txtVariableName = new ValidatingTextBox
            {
                Required = true,
                AutoCompleteValues = DB.Variables_GetVariableDeclarations(null, null, null, null).Select(v => v.Variable_Name).Distinct(StringComparer.OrdinalIgnoreCase)
            };
            // The required value is compared as entered; no trimming or conversion happens here.
            this.txtVariableValue = new ValidatingTextBox
            {
                Required = true
            };

            this.Controls.Add(
                new SlimFormField("Variable:", this.txtVariableName),
                new SlimFormField("Required value:", this.txtVariableValue)
            );
        }
    }
}
