// Plain stand-in of the host's BuildMaster SDK: general executions (jobs the server runs outside a pipeline).
using Privobex.BuildMaster.Execution;

namespace Privobex.BuildMaster.GeneralExecutions
{
    public partial interface IGeneralExecutionContext
    {
        int? ExecutionId { get; }
        ScopedExecutionLog Log { get; }
    }

    public abstract partial class GeneralExecution
    {
        public abstract Task ExecuteAsync(IGeneralExecutionContext context);
    }
}
