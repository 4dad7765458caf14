/*
 * Asks the host to restart and returns null once the host's Restart call returns.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class Restart : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            host.Restart();
            return null;
        }
    }
}
