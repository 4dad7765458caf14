// Plain stand-in of the host's SDK (legacy deployment-plan actions): not the real server. The server gives an action its
// context, runs Execute and takes its log from LogReceived.
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public partial interface IAgentBasedActionExecutionContext
    {
        /// <summary>The agent of the server the action runs on.</summary>
        Agent Agent { get; }
    }

    /// <summary>The context of a legacy action in a running execution.</summary>
    public partial interface IActionExecutionContext : IAgentBasedActionExecutionContext
    {
        CancellationToken CancellationToken { get; }
    }

    /// <summary>A legacy action of a deployment plan.</summary>
    public abstract partial class ActionBase : IExtensible
    {
        public event EventHandler<LogReceivedEventArgs> LogReceived;

        public IActionExecutionContext Context { get; set; }

        /// <summary>Runs the action in the context, as the server runs an action of a plan.</summary>
        public void ExecuteAction(IActionExecutionContext context)
        {
            this.Context = context;
            this.Execute();
        }

        protected abstract void Execute();

        /// <summary>Older actions describe themselves by ToString.</summary>
        public virtual ExtendedRichDescription GetActionDescription() => new(new RichDescription(this.ToString()));

        public void Log(MessageLevel level, string message) => this.LogReceived?.Invoke(this, new LogReceivedEventArgs(level, message));
        protected void LogDebug(string message) => this.Log(MessageLevel.Debug, message);
        protected void LogDebug(string format, params object[] args) => this.LogDebug(string.Format(format, args));
        protected void LogInformation(string message) => this.Log(MessageLevel.Information, message);
        protected void LogInformation(string format, params object[] args) => this.LogInformation(string.Format(format, args));
        protected void LogWarning(string message) => this.Log(MessageLevel.Warning, message);
        protected void LogWarning(string format, params object[] args) => this.LogWarning(string.Format(format, args));
        protected void LogError(string message) => this.Log(MessageLevel.Error, message);
        protected void LogError(string format, params object[] args) => this.LogError(string.Format(format, args));

        /// <summary>Ends the action when its execution was canceled or ran out of time.</summary>
        protected void ThrowIfCanceledOrTimeoutExpired() => this.Context.CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>An action that works in directories of the agent: by default the execution's, else the ones set here
    /// (relative to the default one).</summary>
    public abstract partial class AgentBasedActionBase : ActionBase
    {
        [Persistent]
        public string OverriddenSourceDirectory { get; set; }
        [Persistent]
        public string OverriddenTargetDirectory { get; set; }
    }

    public abstract partial class RemoteActionBase : AgentBasedActionBase
    {
        /// <summary>Runs the command on the agent of the context, which hands it to ProcessRemoteCommand there.</summary>
        protected string ExecuteRemoteCommand(string name, params string[] args) =>
            (this.Context.Agent.GetService<IRemoteCommandExecuter>() ?? throw new NotSupportedException("The agent cannot run remote commands."))
                .ExecuteCommand(this, name, args);
    }

    /// <summary>Name and description of an older action.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActionPropertiesAttribute : Attribute
    {
        public ActionPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }
        public string Name { get; }
        public string Description { get; }
    }

    /// <summary>The server version since which the component is deprecated.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DeprecatedInBuildMasterVersionAttribute : Attribute
    {
        public DeprecatedInBuildMasterVersionAttribute(string version) => this.Version = version;
        public string Version { get; }
    }
}
