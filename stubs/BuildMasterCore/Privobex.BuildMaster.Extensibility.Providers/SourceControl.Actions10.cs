// Plain stand-in of the host's SDK (client commands of a source control provider), and of a source control system's
// client: for the folder repository, a client command is a program of this machine run in the repository folder.
using System.ComponentModel;
using System.IO;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Providers.SourceControl
{
    /// <summary>A provider that runs commands of its source control client.</summary>
    public partial interface IClientCommandProvider
    {
        bool SupportsCommandHelp { get; }
        IEnumerable<ClientCommand> GetAvailableCommands();
        string GetClientCommandHelp(string commandName);
        /// <summary>What the provider supplies with every command.</summary>
        string GetClientCommandPreview();
        /// <summary>Runs the command; its output goes to the provider's log.</summary>
        void ExecuteClientCommand(string commandName, string arguments);
    }

    /// <summary>A provider that can write a command's output to a file on its agent.</summary>
    public partial interface IClientCommandOutputProvider
    {
        void ExecuteClientCommand(string commandName, string arguments, string outputPath);
    }

    public sealed partial class ClientCommand
    {
        public ClientCommand(string commandName, string commandDescription)
        {
            this.CommandName = commandName;
            this.CommandDescription = commandDescription;
        }
        public string CommandName { get; }
        public string CommandDescription { get; }
    }

    public partial class FolderSourceControlProvider : IClientCommandProvider, IClientCommandOutputProvider
    {
        public bool SupportsCommandHelp => true;

        public IEnumerable<ClientCommand> GetAvailableCommands() => new[]
        {
            new ClientCommand("ls", "Lists the files of the repository."),
            new ClientCommand("find", "Finds files in the repository."),
            new ClientCommand("cat", "Writes the contents of files."),
            new ClientCommand("du", "Shows the space the files use.")
        };

        public string GetClientCommandHelp(string commandName)
        {
            var help = new StringBuilder();
            this.Run(commandName, "--help", line => help.AppendLine(line), line => help.AppendLine(line));
            return help.ToString();
        }

        public string GetClientCommandPreview() => "(in " + this.RootPath + ")";

        public void ExecuteClientCommand(string commandName, string arguments) =>
            this.Run(commandName, arguments, line => this.Log(MessageLevel.Information, line), line => this.Log(MessageLevel.Error, line));

        /// <summary>Runs the command and writes its output (standard output) to the file on the agent.</summary>
        public void ExecuteClientCommand(string commandName, string arguments, string outputPath)
        {
            var output = new StringBuilder();
            this.Run(commandName, arguments, line => output.AppendLine(line), line => this.Log(MessageLevel.Error, line));
            FileOperationsExecuter.WriteAllText(this.Agent.GetService<IFileOperationsExecuter>(), outputPath, output.ToString());
            this.Log(MessageLevel.Debug, "Output written to " + outputPath);
        }

        private void Run(string commandName, string arguments, Action<string> output, Action<string> error)
        {
            using var process = new LocalTextDataProcess(new AgentProcessStartInfo { FileName = commandName, Arguments = arguments, WorkingDirectory = this.RootPath });
            process.OutputDataReceived += (s, e) => output(e.Data);
            process.ErrorDataReceived += (s, e) => error(e.Data);
            process.Start();
            process.WaitForExit(null);
            if (process.ExitCode != 0)
                this.Log(MessageLevel.Error, $"{commandName} exited with code {process.ExitCode}.");
        }
    }
}
