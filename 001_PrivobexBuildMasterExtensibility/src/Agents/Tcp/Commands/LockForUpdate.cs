/*
 * Defines no fields; running it only calls the host's Lock, which Unlock pairs with.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.LockForUpdate)]
    internal sealed class LockForUpdate : TcpAgentCommand
    {
        protected override void Execute(ITcpAgentServiceHost host)
        {
            host.Lock();
        }
    }
}
