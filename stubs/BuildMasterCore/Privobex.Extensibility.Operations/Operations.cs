// Plain stand-in of the host's SDK (Privobex.Extensibility.Operations): not the real server.
namespace Privobex.Extensibility.Operations
{
    using Privobex.Diagnostics;
    using Privobex.Documentation;
    using Privobex.ExecutionEngine;
    using Privobex.ExecutionEngine.Parser.Processor;
    using Privobex.Extensibility.Agents;

    /// <summary>What an operation runs in.</summary>
    public partial interface IOperationExecutionContext
    {
        string WorkingDirectory { get; }
        Agent Agent { get; }
        RuntimeValue ExpandVariables(string text);
        int ExecutionId { get; }
        CancellationToken CancellationToken { get; }
        /// <summary>Sets a runtime variable of the execution.</summary>
        void SetVariableValue(RuntimeVariableName name, RuntimeValue value);
        /// <summary>A service of the execution (unit test recorder ...), or null when it has none.</summary>
        Task<TService> TryGetServiceAsync<TService>() where TService : class;
        /// <summary>Compiles OtterScript text into a script that runs in its own scope of this execution.</summary>
        INestedOtterScript CreateNestedOtterScript(string scriptText);
    }

    /// <summary>An operation: a statement of a plan that the engine runs.</summary>
    public abstract partial class ExecuteOperation : Operation, ILogSink
    {
        public static readonly Task Complete = Task.CompletedTask;

        /// <summary>Where the log messages go; the engine sets it before the run.</summary>
        internal ILogSink Sink { get; set; }
        void ILogSink.Log(IMessage message) => this.Sink?.Log(message);

        public abstract Task ExecuteAsync(IOperationExecutionContext context);
        public virtual OperationProgress GetProgress() => null;
        protected abstract ExtendedRichDescription GetDescription(IOperationConfiguration config);
    }

    public sealed partial class OperationProgress
    {
        public OperationProgress(int? percent, string message = null)
        {
            this.Percent = percent;
            this.Message = message;
        }

        public int? Percent { get; }
        public string Message { get; }
    }

    /// <summary>The arguments of an operation as written in the plan.</summary>
    public partial interface IOperationConfiguration : Privobex.Web.IComponentConfiguration
    {
    }

    /// <summary>An argument's text as written.</summary>
    public readonly partial struct OperationConfigurationValue
    {
        private readonly string text;
        public OperationConfigurationValue(string text) => this.text = text;
        public static implicit operator string(OperationConfigurationValue value) => value.text;
        public static implicit operator OperationConfigurationValue(string text) => new(text);
        public override string ToString() => this.text;
    }

    /// <summary>A script compiled inside an execution, run with its own variables.</summary>
    public partial interface INestedOtterScript
    {
        ScriptProcessorOutput CompiledScript { get; }
        OperationProgress GetProgress();
        void SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables);
        Task<ExecutionStatus> ExecuteAsync(CancellationToken cancellationToken);
    }

    public enum UnitTestStatus { Passed, Failed }

    /// <summary>Records unit test results with the execution.</summary>
    public partial interface IUnitTestRecorder
    {
        Task RecordUnitTestAsync(string groupName, string testName, UnitTestStatus status, string details, DateTimeOffset endTime, TimeSpan duration);
    }

    /// <summary>An operation that only stands in for a real one (which replaces it where loaded).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class MockOperationAttribute : Attribute
    {
    }
}
