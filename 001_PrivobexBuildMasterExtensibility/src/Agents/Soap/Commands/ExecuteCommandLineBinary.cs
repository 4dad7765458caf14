/*
 * Runs a command line on the agent and returns its exit code, its start and exit times as ticks,
 * and its standard output and error as raw bytes. Output handlers are attached before the process
 * is handed to SoapProcessDispatcher under the command's UniqueId. The call then blocks until the
 * process exits, and each received byte chunk is appended to its own buffer in the order it
 * arrives.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
#pragma warning disable 1591
    internal sealed class ExecuteCommandLineBinary : ExecuteCommandLineBase
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            var psi = new AgentProcessStartInfo();
            psi.FileName = this.FileName;
            psi.Arguments = this.Arguments;
            psi.WorkingDirectory = this.WorkingDirectory;

            using (var process = new LocalBinaryDataProcess (psi))
            {
                var stdout = new List<byte>();
                var stderr = new List<byte>();
                process.OutputDataReceived += (s, e) => stdout.AddRange(e.Data);
                process.ErrorDataReceived += (s, e) => stderr.AddRange(e.Data);
                SoapProcessDispatcher.Start(this.UniqueId, process);
                process.WaitForExit();
                return new SoapProcessResults<byte[]>
                {
                    ExitCode = process.ExitCode,
                    StartTimeTicks = process.StartTime.Value.Ticks,
                    ExitTimeTicks = process.ExitTime.Value.Ticks,
                    StandardError = stderr.ToArray(),
                    StandardOutput = stdout.ToArray()
                };
            }
        }
    }
#pragma warning restore 1591
}
