// Plain stand-in of the host server's execution services (Privobex.BuildMaster.Execution, .Messaging): execution
// priorities are the Priority column of the store's Executions rows; Pending and Executing executions are running.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Execution.PriorityManager
{
    public sealed partial class ExecutionPriorityManager
    {
        private static readonly string[] Running = { "Pending", "Executing" };

        public static ExecutionPriorityManager Instance { get; } = new();

        public void SetPriority(int? executionId, int priority) => Execution(executionId)["Priority"] = priority;

        /// <summary>Running executions with a priority above <paramref name="priority"/> (null: below any priority).</summary>
        public int CountHigherPriorityExecutions(int? priority) => DB.Table("Executions").Count(e =>
            Running.Contains((string)e["ExecutionStatus_Name"]) && (int?)e["Priority"] is int p && (priority == null || p > priority));

        /// <summary>Gives the execution's priority (0 when none was set, which sets it) and waits, checking each second, until
        /// no running execution has a higher one.</summary>
        public Task GetPriorityAndWaitAsync(int? executionId, ILogSink log, CancellationToken cancellationToken, out int? priority)
        {
            var execution = Execution(executionId);
            if ((int?)execution["Priority"] == null)
                execution["Priority"] = 0;
            priority = (int?)execution["Priority"];
            return this.WaitAsync(priority, log, cancellationToken);
        }

        private async Task WaitAsync(int? priority, ILogSink log, CancellationToken cancellationToken)
        {
            for (int count; (count = this.CountHigherPriorityExecutions(priority)) > 0;)
            {
                log?.LogDebug($"Waiting for {count} higher priority execution(s)...");
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
            log?.LogDebug($"No running execution has a priority above {priority}.");
        }

        private static JToken Execution(int? executionId) =>
            DB.Table("Executions").FirstOrDefault(e => (int?)e["Execution_Id"] == executionId) ?? throw new ArgumentException($"Execution \"{executionId}\" was not found.");
    }
}

namespace Privobex.BuildMaster.Execution
{
    public sealed partial class ActiveExecutionStatus
    {
        public int OverallPercentComplete { get; set; }
    }
}

namespace Privobex.BuildMaster.Messaging
{
    public sealed partial class GetExecutionStatusMessage
    {
        public GetExecutionStatusMessage(int executionId) => this.ExecutionId = executionId;
        public int ExecutionId { get; }
    }
}
