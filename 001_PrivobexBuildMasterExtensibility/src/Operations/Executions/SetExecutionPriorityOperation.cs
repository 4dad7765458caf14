/*
 * Lets a plan set the priority of the current execution. The configured integer is stored in the
 * shared priority manager, keyed by the execution's ID. The waiting operation queries that same
 * manager. The work is done synchronously, and the method returns an already completed task.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Executions
{
    [DisplayName("Set Execution Priority")]
    [Description("Sets the priority of the current execution. Before an execution's priority " +
        "is explicitly set, it effectively has a priority of negative infinity.")]
    [ScriptAlias("Set-Execution-Priority")]
    [DefaultProperty(nameof(Priority))]
    [Tag("executions")]
    public sealed class SetExecutionPriorityOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Priority")]
        public int Priority { get; set; }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            ExecutionPriorityManager.Instance.SetPriority(context.ExecutionId, this.Priority);
            return PrivobexLib.NullTask;
        }

        /// <summary>
        /// The description reads the configured value from config by property name rather than from
        /// the Priority property, so it shows whatever was written in the plan.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Set priority of current execution to ", new Hilite(config[nameof(Priority)]))
            );
        }
    }
}
