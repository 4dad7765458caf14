// Plain stand-in of the host server: the context of a manual or general execution, with the id the host program sets
// and the log it prints.
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.ManualExecutions;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardExecutionContext : IManualExecutionContext
    {
        public int? ExecutionId { get; set; }
        public ScopedExecutionLog Log { get; set; }
    }
}
