// Plain stand-in of the host's BuildMaster SDK: manual executions (run from the server's admin pages).
using Privobex.BuildMaster.GeneralExecutions;

namespace Privobex.BuildMaster.ManualExecutions
{
    public partial interface IManualExecutionContext : IGeneralExecutionContext
    {
    }

    public abstract partial class ManualExecution
    {
        public abstract Task ExecuteAsync(IManualExecutionContext context);
    }
}
