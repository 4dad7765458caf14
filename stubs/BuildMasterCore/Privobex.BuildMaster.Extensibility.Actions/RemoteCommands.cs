// Plain stand-in of the host's SDK (legacy actions that run commands on an agent): not the real server.
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    /// <summary>The context of a legacy action: its variables.</summary>
    public partial interface IActionExecutionContext
    {
        IDictionary<string, string> Variables { get; }
    }

    /// <summary>A legacy action whose commands run on the agent, where its log comes back through LogReceived.</summary>
    public abstract partial class RemoteActionBase : IExtensible
    {
        public event EventHandler BeforeProcessRemoteCommand;

        protected internal abstract string ProcessRemoteCommand(string name, string[] args);

        internal string RunRemoteCommand(string name, string[] args)
        {
            this.BeforeProcessRemoteCommand?.Invoke(this, EventArgs.Empty);
            return this.ProcessRemoteCommand(name, args);
        }
    }

    public sealed partial class LogReceivedEventArgs : EventArgs
    {
        public LogReceivedEventArgs(MessageLevel level, string message)
        {
            this.LogLevel = level;
            this.Message = message;
        }
        public MessageLevel LogLevel { get; }
        public string Message { get; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution
{
    /// <summary>Runs an action's remote command on this machine (the agent side); the stand-in has no queue, so both forms run at once.</summary>
    public static partial class RemoteCommandExecuter
    {
        public static string ExecuteCommand(RemoteActionBase action, string name, string[] args) => action.RunRemoteCommand(name, args);
        public static string ExecuteCommandWithoutQueue(RemoteActionBase action, string name, string[] args) => action.RunRemoteCommand(name, args);
        /// <summary>Commands run at once, so none is waiting to be cancelled.</summary>
        public static void CancelExecution(int executionId)
        {
        }
    }
}
