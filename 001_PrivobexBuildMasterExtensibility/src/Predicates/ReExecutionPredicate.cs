/*
 * Tests whether the current execution repeats the same pipeline stage for the same application,
 * release and build, with an editor offering the two choices. Evaluate reads the current
 * execution's stage, lists that build's executions for the stage, and counts at most two of them.
 * The persisted IsNotReexecution flag inverts the result. The editor's "true" and "false" item
 * values mean "is a re-execution", which is the opposite sense of the flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests whether the current execution is a re-execution.
    /// </summary>
    [Serializable]
    [DisplayName("Re-execution")]
    [Description("Tests whether the current execution is a re-execution.")]
    [CustomEditor(typeof(ReExecutionPredicateEditor))]
    public sealed class ReExecutionPredicate : PredicateBase
    {
        [Persistent]
        public bool IsNotReexecution { get; set; }

        public override bool Evaluate(IActionExecutionContext context)
        {
            var execInfo = DB.Builds_GetExecution(context.ExecutionId);
            var executions = DB
                .Builds_GetExecutions(context.ApplicationId, context.ReleaseNumber, context.BuildNumber, execInfo.PipelineStage_Name)
                .Take(2);
            // The comparison binds tighter than ^, so this is (count > 1) XOR flag. Example: two
            // executions with the flag false gives true, and one execution with the flag true also
            // gives true.
            return executions.Count() > 1 ^ this.IsNotReexecution;
        }
        public override string ToString()
        {
            return string.Format("Execution is {0}a re-execution.", this.IsNotReexecution ? "not " : string.Empty);
        }
    }

    internal sealed class ReExecutionPredicateEditor : PredicateEditorBase
    {
        private RadioButtonList ctlExecutionType;

        public override void BindToForm(PredicateBase extension)
        {
            var predicate = (ReExecutionPredicate)extension;
            // The "false" item means "not a re-execution", so a set flag selects it.
            this.ctlExecutionType.SelectedValue = predicate.IsNotReexecution ? "false" : "true";
        }
        public override PredicateBase CreateFromForm()
        {
            return new ReExecutionPredicate
            {
                IsNotReexecution = !bool.Parse(this.ctlExecutionType.SelectedValue)
            };
        }
        protected override void CreateChildControls()
        {
            this.ctlExecutionType = new RadioButtonList()
            {
                Items =
                {
                    new ListItem("a re-execution", "true"),
                    new ListItem("not a re-execution", "false")
                }
            };

            this.Controls.Add(new Control[]
            {
                new P("Evaluate to true when the current execution is:"),
                this.ctlExecutionType
            });
        }
    }
}
