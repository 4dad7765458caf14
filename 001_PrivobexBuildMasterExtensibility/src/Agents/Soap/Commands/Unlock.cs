/*
 * Releases the host's lock so ExecuteCommand runs actions again, and returns null.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class Unlock : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            host.Unlock();
            return null;
        }
    }
}
