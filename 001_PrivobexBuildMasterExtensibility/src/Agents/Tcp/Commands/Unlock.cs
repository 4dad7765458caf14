/*
 * Defines no fields; running it only calls host.Unlock, the counterpart of LockForUpdate's call to
 * host.Lock.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.Unlock)]
    internal sealed class Unlock : TcpAgentCommand
    {
        protected override void Execute(ITcpAgentServiceHost host)
        {
            host.Unlock();
        }
    }
}
