/*
 * Runs a shell script on an agent, either an existing file named by the context or script text
 * written to a new temporary file, and wraps the process so its output, errors and exit code reach
 * the script host. ExecuteScript only creates the process, and the caller starts it through the
 * returned ActiveShellScript's Start. Standard output lines are logged as information, standard
 * error lines as errors, and an exit code of zero reports success.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Scripting;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.ScriptTypes
{
    [DisplayName("Shell Script")]
    [Description("Runs a Linux/Unix Shell Script on the target server.")]
    public sealed class ShellScriptType : ScriptTypeBase
    {
        /// <summary>
        /// The boolean literals this script type uses for true and false.
        /// </summary>
        public override string TrueValue => "true";
        public override string FalseValue => "false";

        public override IActiveScript ExecuteScript(ScriptExecutionContext context)
        {
            if (context == null)
                throw new System.ArgumentNullException(nameof(context));

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var processExec = context.Agent.GetService<IRemoteProcessExecuter>();

            // Each argument becomes -"key" "value", and these are joined by spaces. Example: a=1
            // and b=x give -"a" "1" -"b" "x".
            var args = string.Join(" ", context.Arguments.Select(a => "-\"" + a.Key + "\" \"" + a.Value + "\""));

            IRemoteProcess proc;
            string scriptPath;
            
            // A named file runs directly, with no temporary copy and no chmod.
            if (!string.IsNullOrEmpty(context.FileName))
            {
                scriptPath = context.FileName;
                proc = processExec.CreateProcess(new RemoteProcessStartInfo
                {
                    FileName = context.FileName,
                    WorkingDirectory = context.WorkingDirectory,
                    Arguments = args
                });
            }
            else
            {
                // A new GUID gives a file name that does not collide with others in TempDirectory.
                scriptPath = fileOps.CombinePath(context.TempDirectory, System.Guid.NewGuid().ToString());

                using (var stream = fileOps.OpenFile(scriptPath, FileMode.Create, FileAccess.Write))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" })
                using (var reader = context.GetTextReader())
                {
                    // Copying line by line rewrites every line ending as LF, whatever endings the
                    // source text used.
                    var line = reader.ReadLine();
                    while (line != null)
                    {
                        writer.WriteLine(line);
                        line = reader.ReadLine();
                    }
                }

                var chmodProc = processExec.CreateProcess(new RemoteProcessStartInfo
                {
                    FileName = "chmod",
                    WorkingDirectory = context.TempDirectory,
                    Arguments = "u+x \"" + scriptPath + "\""
                });

                // The script waits for chmod to finish so that u+x is set on the file before it is
                // run.
                chmodProc.Start();
                chmodProc.WaitForExit();
                proc = processExec.CreateProcess(new RemoteProcessStartInfo
                {
                    FileName = scriptPath,
                    WorkingDirectory = context.WorkingDirectory,
                    Arguments = args
                });
            }

            return new ActiveShellScript(proc, scriptPath);
        }

        private sealed class ActiveShellScript : ActiveScriptBase
        {
            private IRemoteProcess process;
            private Regex fileNameRegex;

            public ActiveShellScript(IRemoteProcess process, string fileName)
            {
                this.process = process;
                // Handlers are attached in the constructor, before Start can be called, so early
                // output and exit events are not missed.
                this.process.Exited += this.Process_Exited;
                this.process.OutputDataReceived += this.Process_OutputDataReceived;
                this.process.ErrorDataReceived += this.Process_ErrorDataReceived;
                this.fileNameRegex = new Regex(
                    "^" + Regex.Escape(fileName) + @"(:\s*)",
                    RegexOptions.ExplicitCapture
                );
            }

            private void Process_OutputDataReceived(object sender, ProcessDataReceivedEventArgs e)
            {
                // Empty stdout lines are skipped, but whitespace-only stdout lines are still
                // logged, while stderr drops them.
                if (!string.IsNullOrEmpty(e.Data))
                    this.OnLogReceived(new LogReceivedEventArgs(e.Data, Diagnostics.MessageLevel.Information));
            }
            private void Process_ErrorDataReceived(object sender, ProcessDataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    this.OnLogReceived(new LogReceivedEventArgs(this.fileNameRegex.Replace(e.Data, string.Empty), Diagnostics.MessageLevel.Error));
            }

            public override void Start()
            {
                this.process.Start();
            }

            private void Process_Exited(object sender, System.EventArgs e)
            {
                // A null exit code is treated as 0 and reported as success. The exit code text is
                // passed along with the result.
                var exitCode = this.process.ExitCode ?? 0;
                this.ScriptCompleted(exitCode == 0, exitCode.ToString());
            }
        }
    }
}
