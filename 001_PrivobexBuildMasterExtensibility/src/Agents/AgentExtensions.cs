using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Helpers over an agent's services that several components share.
    /// </summary>
    public static class AgentExtensions
    {
        /// <summary>
        /// The directory of the execution in context on the agent: "_E" and the execution id under
        /// the agent's base working directory, as deployable directories are "_D" and an id.
        /// </summary>
        public static string GetExecutionBaseDirectory(IFileOperationsExecuter fileOps, IBuildMasterContext context)
        {
            return fileOps.CombinePath(FileOperationsExecuter.GetBaseWorkingDirectory(fileOps), "_E" + context.ExecutionId);
        }

        /// <summary>
        /// Blocks until the process has exited and its output has been read.
        /// </summary>
        public static void WaitForExit(IProcess process)
        {
            process.WaitForExit(null);
        }
    }
}
