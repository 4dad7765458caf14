/*
 * Defines no fields; running it only asks the host to restart through host.Restart.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.Restart)]
    internal sealed class Restart : TcpAgentCommand
    {
        protected override void Execute(ITcpAgentServiceHost host)
        {
            host.Restart();
        }
    }
}
