/*
 * Returns the host's lock state as a boxed bool.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class IsLocked : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host) => host.IsLocked();
    }
}
