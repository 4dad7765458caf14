/*
 * A hidden operation that asks for a restart by setting the restart-requested flags in both the
 * service and web configuration. It does not restart anything itself, and it returns an already
 * completed task.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.General
{
    [ScriptAlias("Trigger-BuildMaster-Restart")]
    [Undisclosed]
    public sealed class RequestRestartOperation : ExecuteOperation
    {
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            BuildMasterConfig.Service.RestartRequested = true;
            BuildMasterConfig.Web.RestartRequested = true;

            return Complete;
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(new RichDescription("Trigger BuildMaster Restart"));
        }
    }
}
