/*
 * Command with no payload that calls Restart on the agent's host.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.Restart)]
    internal sealed class Restart : TcpAgentCommand
    {
        public Restart()
        {
        }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            host.Restart();
        }
    }
}
