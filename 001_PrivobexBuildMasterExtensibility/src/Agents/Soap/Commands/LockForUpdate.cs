/*
 * Locks the host and returns null; while the host is locked, ExecuteCommand refuses to run
 * actions.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class LockForUpdate : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            host.Lock();
            return null;
        }
    }
}
