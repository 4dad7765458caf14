/*
 * Handles the TCP agent's unlock command code by forwarding the request unchanged to the service
 * host's Unlock method.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.Unlock)]
    internal sealed class Unlock : TcpAgentCommand
    {
        public Unlock()
        {
        }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            // Does nothing else; the host does all the unlock work.
            host.Unlock();
        }
    }
}
