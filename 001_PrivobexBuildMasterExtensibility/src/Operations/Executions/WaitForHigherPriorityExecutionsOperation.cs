/*
 * Holds the current execution until other executions with a higher priority finish, using the same
 * shared priority manager that the set-priority operation writes to. ExecuteAsync hands the
 * execution ID to the manager and gets back a wait task, and the out argument stores this
 * execution's priority in a field. GetProgress later uses that field to count how many executions
 * are still ahead.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Executions
{
    [DisplayName("Wait for Higher Priority Executions")]
    [Description("Waits for executions with a higher priority to complete. If the current execution has no explicitly set priority, the priority will be set to zero.")]
    [ScriptAlias("Wait-For-Higher-Priority-Executions")]
    [Tag("executions")]
    public sealed class WaitForHigherPriorityExecutionsOperation : ExecuteOperation
    {
        [DisplayName("Verbose logging")]
        [ScriptAlias("Verbose")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Filled through the out argument in ExecuteAsync. It stays null until then, and null is
        /// what GetProgress passes if it is polled earlier.
        /// </summary>
        private int? Priority;

        public override OperationProgress GetProgress()
        {
            var count = ExecutionPriorityManager.Instance.CountHigherPriorityExecutions(this.Priority);

            // Reports no progress when nothing is ahead. Otherwise the wording depends on the
            // count: 1 gives "waiting for 1 execution" and 3 gives "waiting for 3 executions".
            if (count == 0)
                return null;

            return new OperationProgress(null, count == 1 ? "waiting for 1 execution" : $"waiting for {count} executions");
        }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // The operation passes itself to the manager only when Verbose is set, and null
            // otherwise.
            return ExecutionPriorityManager.Instance.GetPriorityAndWaitAsync(context.ExecutionId, this.Verbose ? this : null, context.CancellationToken, out this.Priority);
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Wait for higher priority executions to complete.")
            );
        }
    }
}
