/*
 * Starts a local process from the inherited command-line properties, waits for it to exit, and
 * returns its exit code with everything it wrote to standard output and standard error.
 */
using System.Text;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class ExecuteCommandLine : ExecuteCommandLineBase
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            var si = new RemoteProcessStartInfo();
            si.FileName = this.FileName;
            si.Arguments = this.Arguments;
            si.WorkingDirectory = this.WorkingDirectory;
            using (var process = new LocalProcess(si))
            {
                var stdout = new StringBuilder();
                var stderr = new StringBuilder();
                // The handlers are attached before the process is started so no early output is
                // lost; each line received becomes one line in its buffer.
                process.OutputDataReceived += (s, e) => stdout.AppendLine(e.Data);
                process.ErrorDataReceived += (s, e) => stderr.AppendLine(e.Data);
                SoapProcessDispatcher.Start(this.UniqueId, process);
                process.WaitForExit(-1);
                // A missing exit code is reported as 0 through GetValueOrDefault.
                return new SoapProcessResults
                {
                    ExitCode = process.ExitCode.GetValueOrDefault(),
                    StandardError = stderr.ToString(),
                    StandardOutput = stdout.ToString()
                };
            }
        }
    }
}
