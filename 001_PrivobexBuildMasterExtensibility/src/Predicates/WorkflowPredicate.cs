using System;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// A predicate which is true if the execution's pipeline matches the specified name.
    /// </summary>
	[Serializable]
    [CustomEditor(typeof(WorkflowPredicateEditor))]
    [DisplayName("Workflow")]
    [Description("A predicate that compares a release's pipeline against the selected pipeline.")]
    public sealed class WorkflowPredicate : PredicateBase
    {
        /// <summary>
        /// Gets or sets the name of the workflow to check.
        /// </summary>
        [Persistent]
        public string WorkflowName { get; set; }

        /// <summary>
        /// Returns true if the release's workflow name equals the selected option.
        /// </summary>
        /// <param name="context">The action execution context.</param>
        /// <returns>True if the workflow names match; otherwise false.</returns>
        public override bool Evaluate(IActionExecutionContext context)
        {
            // The pipeline comes from the execution record, not from the context.
            var releaseExecution = Data.DB.Builds_GetExecution(context.ExecutionId);

            // With no execution record, the predicate is false instead of throwing.
            if (releaseExecution == null)
                return false;

            // Names compare ignoring case; a null WorkflowName matches only a null pipeline name.
            return string.Equals(releaseExecution.Pipeline_Name, WorkflowName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // A null name yields " pipeline is selected".
            return WorkflowName + " pipeline is selected";
        }
    }
}
