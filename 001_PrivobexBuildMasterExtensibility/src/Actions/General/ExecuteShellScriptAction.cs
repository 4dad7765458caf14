/*
 * Runs a shell script on the build agent, taken either from a file under the source directory or
 * from the inline Script text. Execute gets file and process services from the agent. For inline
 * text it writes the script to a uniquely named temp file, makes it executable with chmod and runs
 * that path. Both branches log standard output as information and standard error as errors, then
 * start the process and block until it exits. ToString uses GetScriptText for a one-line summary.
 */
using System;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Synchronous;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.General
{
    /// <summary>
    /// Executes a shell script on the target server.
    /// </summary>
    [ActionProperties(
        "Execute Shell Script",
        "Runs a shell script on the target server."
    )]
    [DeprecatedInBuildMasterVersion("4.1.0")]
    [CustomEditor(typeof(ExecuteShellScriptActionEditor))]
    [Tag("files")]
    [Tag("general")]
    public sealed class ExecuteShellScriptAction : AgentBasedActionBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether Script is the name of a script file in the repository.
        /// </summary>
        [Persistent]
        public bool IsScriptFile { get; set; }
        /// <summary>
        /// Gets or sets the script -OR- the name of the script file in the repository.
        /// </summary>
        [Persistent]
        public string Script { get; set; }
        /// <summary>
        /// Gets or sets arguments for the script file.
        /// This is ignored if <see cref="IsScriptFile"/> is <b>false</b>.
        /// </summary>
        [Persistent]
        public string Arguments { get; set; }

        public override string ToString()
        {
            return "Run the shell script " + this.GetScriptText();
        }

        protected override void Execute()
        {
            // Both services come from the context's agent, so paths, newlines and processes follow
            // the agent's conventions.
            var agent = this.Context.Agent;
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            var processExecuter = agent.GetService<IRemoteProcessExecuter<ITextDataProcess>>();

            ITextDataProcess process;
            // File mode resolves Script relative to the source directory and runs it with the
            // source directory as the working directory.
            if (this.IsScriptFile)
            {
                process = processExecuter.CreateProcess(
                    new AgentProcessStartInfo
                    {
                        FileName = fileOps.CombinePath(this.Context.SourceDirectory, this.Script),
                        WorkingDirectory = this.Context.SourceDirectory,
                        Arguments = this.Arguments
                    }
                );

                // Handlers are attached before Start, so no early output lines are missed.
                process.OutputDataReceived += (s, e) =>
                {
                    this.LogInformation(e.Data);
                };

                process.ErrorDataReceived += (s, e) =>
                {
                    this.LogError(e.Data);
                };
            }
            else
            {
                // A new GUID as the file name keeps separate runs from writing to the same temp
                // file.
                var scriptPath = fileOps.CombinePath(
                    this.Context.TempDirectory,
                    Guid.NewGuid().ToString()
                );

                {
                    // Line breaks are converted from the local newline to the agent's newline, so
                    // inline text typed on a Windows server gets the agent's line breaks. The text
                    // is then written as UTF-8 bytes.
                    fileOps.WriteFileBytes(
                        scriptPath,
                        System.Text.Encoding.UTF8.GetBytes(
                            this.Script.Replace(Environment.NewLine, fileOps.GetNewLine())
                        )
                    );
                }

                {
                    // The new file has no execute permission; chmod u+x adds it. Waiting for chmod
                    // to exit makes sure the bit is set before the script starts.
                    var chmodProcess = (IProcess)processExecuter.CreateProcess(
                        new AgentProcessStartInfo
                        {
                            FileName = "chmod",
                            WorkingDirectory = this.Context.TempDirectory,
                            Arguments = "u+x \"" + scriptPath + "\""
                        }
                    );

                    chmodProcess.Start();
                    chmodProcess.WaitForExit();
                }

                // Arguments are passed in this branch as in the file branch. The working directory
                // is the source directory, not the temp directory that holds the script.
                process = processExecuter.CreateProcess(
                    new AgentProcessStartInfo
                    {
                        FileName = scriptPath,
                        WorkingDirectory = this.Context.SourceDirectory,
                        Arguments = this.Arguments
                    }
                );

                // The temp path is replaced by "script" in each line, so the logs show a stable
                // name instead of the GUID path.
                process.OutputDataReceived += (s, e) =>
                {
                    this.LogInformation(ReplaceScriptName(e.Data, scriptPath));
                };

                process.ErrorDataReceived += (s, e) =>
                {
                    this.LogError(ReplaceScriptName(e.Data, scriptPath));
                };
            }

            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Script file mode shows only the quoted file name; for example, Script "build.sh" gives
        /// "file 'build.sh'".
        /// </summary>
        private string GetScriptText()
        {
            if (this.IsScriptFile)
            {
                return string.Format("file '{0}'", this.Script);
            }

            // A null script prints as ''. Truncation counts characters before newlines become
            // spaces, so a 150-character script shows its first 100 characters followed by "...".
            string script = this.Script ?? string.Empty;
            if (script.Length > 100)
            {
                script = script.Substring(0, 100) + "...";
            }

            return "'" + script.Replace(Environment.NewLine, " ") + "'";
        }

        /// <summary>
        /// Null or empty lines pass through unchanged; otherwise every occurrence of the full temp
        /// path is replaced.
        /// </summary>
        private static string ReplaceScriptName(string text, string fileName)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.Replace(fileName, "script");
        }
    }
}
