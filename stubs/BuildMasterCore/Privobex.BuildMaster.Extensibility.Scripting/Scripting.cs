// Plain stand-in of the host's SDK for legacy script types (Privobex.BuildMaster.Extensibility.Scripting): not the real
// server. The server starts a script through its type on an agent, takes its log from LogReceived and its end from Completed.
using System.IO;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Extensibility.Agents;

namespace Privobex.BuildMaster.Extensibility.Scripting
{
    /// <summary>A kind of script (shell, batch ...) and how it runs on an agent.</summary>
    public abstract partial class ScriptTypeBase
    {
        /// <summary>How the script's language writes true and false.</summary>
        public abstract string TrueValue { get; }
        public abstract string FalseValue { get; }

        /// <summary>The script, ready to start.</summary>
        public abstract IActiveScript ExecuteScript(ScriptExecutionContext context);
    }

    /// <summary>What a script runs with: the agent, a file on it or the script's text, the arguments and the directories.</summary>
    public sealed partial class ScriptExecutionContext
    {
        public Agent Agent { get; set; }
        public string FileName { get; set; }
        public string ScriptText { get; set; }
        public IDictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>();
        public string WorkingDirectory { get; set; }
        public string TempDirectory { get; set; }

        public TextReader GetTextReader() => new StringReader(this.ScriptText ?? string.Empty);
    }

    public partial interface IActiveScript
    {
        event EventHandler<LogReceivedEventArgs> LogReceived;
        event EventHandler<ScriptCompletedEventArgs> Completed;
        void Start();
    }

    public abstract partial class ActiveScriptBase : IActiveScript
    {
        public event EventHandler<LogReceivedEventArgs> LogReceived;
        public event EventHandler<ScriptCompletedEventArgs> Completed;

        public abstract void Start();

        protected void OnLogReceived(LogReceivedEventArgs e) => this.LogReceived?.Invoke(this, e);
        protected void ScriptCompleted(bool success, string exitCode) => this.Completed?.Invoke(this, new ScriptCompletedEventArgs(success, exitCode));
    }

    public sealed partial class ScriptCompletedEventArgs : EventArgs
    {
        public ScriptCompletedEventArgs(bool success, string exitCode)
        {
            this.Success = success;
            this.ExitCode = exitCode;
        }

        public bool Success { get; }
        public string ExitCode { get; }
    }
}
