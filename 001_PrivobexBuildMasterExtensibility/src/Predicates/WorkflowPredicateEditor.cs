/*
 * Edits a WorkflowPredicate through one required text box. CreateChildControls builds the box,
 * BindToForm copies WorkflowName into it, and CreateFromForm copies its text back out.
 */
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using System.Web.UI.WebControls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    internal sealed class WorkflowPredicateEditor : PredicateEditorBase
    {
        private ValidatingTextBox txtWorkflow;

        /// <summary>
        /// Does not call EnsureChildControls, so txtWorkflow is null unless the child controls were
        /// already created.
        /// </summary>
        public override void BindToForm(PredicateBase extension)
        {
            var pred = (WorkflowPredicate)extension;
            this.txtWorkflow.Text = pred.WorkflowName;
        }

        public override PredicateBase CreateFromForm()
        {
            return new WorkflowPredicate
            {
                WorkflowName = this.txtWorkflow.Text
            };
        }

        protected override void CreateChildControls()
        {
            this.txtWorkflow = new ValidatingTextBox
            {
                ID = "txtWorkflow",
                Required = true
            };

            this.Controls.Add(new SlimFormField("Workflow is:", this.txtWorkflow));
        }
    }
}
