/*
 * Returns the host's base working directory as the command's result.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class GetBaseWorkingDirectory : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host) => host.GetBaseWorkingDirectory();
    }
}
