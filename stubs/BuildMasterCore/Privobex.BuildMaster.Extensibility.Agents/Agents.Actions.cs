// Plain stand-in of the host's agent SDK (Privobex.BuildMaster.Extensibility.Agents): what legacy actions ask of the
// agent of this machine. Not the real server.
using System.IO;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>Processes of this machine, their output as lines of text.</summary>
    internal sealed class LocalProcessExecuter : IRemoteProcessExecuter<ITextDataProcess>
    {
        public ITextDataProcess CreateProcess(AgentProcessStartInfo startInfo) => new LocalTextDataProcess(startInfo);
    }

    /// <summary>The remote commands of an action, run here: this machine is the agent.</summary>
    internal sealed class LocalRemoteCommandExecuter : IRemoteCommandExecuter
    {
        public string ExecuteCommand(RemoteActionBase action, string commandName, string[] commandArgs) => RemoteCommandExecuter.ExecuteCommand(action, commandName, commandArgs);
        public bool IsExecuting() => false;
        public void CancelCommand(int executionId) => RemoteCommandExecuter.CancelExecution(executionId);
    }

    public static partial class ProcessExtensions
    {
        /// <summary>Waits until the process has exited.</summary>
        public static void WaitForExit(this IProcess process) => process.WaitForExit(null);
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.Synchronous
{
    public static partial class FileOperationsExtensions
    {
        /// <summary>Writes the bytes to the file, replacing it.</summary>
        public static void WriteFileBytes(this IFileOperationsExecuter fileOps, string fileName, byte[] data)
        {
            using var stream = fileOps.OpenFile(fileName, FileMode.Create, FileAccess.Write);
            stream.Write(data, 0, data.Length);
        }
    }
}
