/*
 * Command with no payload that calls Lock on the agent's host when executed.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.LockForUpdate)]
    internal sealed class LockForUpdate : TcpAgentCommand
    {
        public LockForUpdate()
        {
        }

        protected override void Execute(ITcpAgentServiceHost host)
        {
            host.Lock();
        }
    }
}
