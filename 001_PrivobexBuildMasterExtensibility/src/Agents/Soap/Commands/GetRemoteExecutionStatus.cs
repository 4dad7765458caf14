/*
 * Returns null on every call and does not touch the host.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class GetRemoteExecutionStatus : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host) => null;
    }
}
