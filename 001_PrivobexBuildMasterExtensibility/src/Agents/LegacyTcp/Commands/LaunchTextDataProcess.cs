/*
 * Runs the process locally, forwards each stdout and stderr line to the send callbacks as UTF-8
 * bytes, blocks until the process exits, and returns its exit code.
 */
using System.Text;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.LaunchProcess)]
    internal sealed class LaunchTextDataProcess : LaunchProcessBase
    {
        protected override int Execute(ITcpAgentServiceHost host)
        {
            var proc = new Privobex.Agents.LocalProcess(this.GetAgentProcessStartInfo());

            this.Process = proc;

            // A null Data is sent as an empty byte array.
            proc.OutputDataReceived += (s, e) => this.SendProcessOutput(Encoding.UTF8.GetBytes(e.Data ?? string.Empty));
            proc.ErrorDataReceived += (s, e) => this.SendProcessError(Encoding.UTF8.GetBytes(e.Data ?? string.Empty));
            proc.Start();
            AgentExtensions.WaitForExit(proc, -1);
            // A missing exit code is reported as 0.
            return proc.ExitCode ?? 0;
        }
    }
}
