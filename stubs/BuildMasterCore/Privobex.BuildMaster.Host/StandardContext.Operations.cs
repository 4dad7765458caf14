// Plain stand-in of the host server: the context of an operation run (IOperationExecutionContext), made from the
// context the host program builds, with the run's log, cancellation and runtime variables.
using System.IO;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardContext
    {
        /// <summary>The agent of the server in context (null while none is connected).</summary>
        public Agent Agent { get; set; }
        /// <summary>The directory an operation works in: the host's source directory.</summary>
        public string WorkingDirectory => this.SourceDirectory;
    }

    public sealed partial class OperationExecutionContext : StandardContext, IOperationExecutionContext, IVariableEvaluationContext, IUnitTestRecorder
    {
        private readonly Dictionary<string, IRuntimeVariable> variables = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A context with the ids, directories and agent of <paramref name="context"/> and no runtime variables.</summary>
        public OperationExecutionContext(StandardContext context, ExecutionLog log, CancellationToken cancellationToken)
        {
            foreach (var property in typeof(StandardContext).GetProperties().Where(p => p.CanRead && p.CanWrite))
                property.SetValue(this, property.GetValue(context));
            this.Log = log;
            this.CancellationToken = cancellationToken;
        }

        public ExecutionLog Log { get; }
        public CancellationToken CancellationToken { get; }
        /// <summary>The runtime variables set in this scope.</summary>
        public IEnumerable<IRuntimeVariable> Variables => this.variables.Values;

        /// <summary>Expands $Name, ${Name} and $Function(args): runtime variables first, then the variables of the store.</summary>
        public RuntimeValue ExpandVariables(string text) => VariableExpressionTree.Parse(text, Data.Domains.VariableSupportCodes.New).Evaluate(this);
        RuntimeValue? IVariableEvaluationContext.TryGetVariableValue(string name) => this.variables.TryGetValue(name, out var v) ? v.GetValue() : this.TryGetVariableValue(name);

        public void AddVariable(IRuntimeVariable variable) => this.variables[variable.Name.Name] = variable;

        public void SetVariableValue(RuntimeVariableName name, RuntimeValue value)
        {
            if (this.variables.TryGetValue(name.Name, out var v) && v is ISettableRuntimeVariable settable)
                settable.SetValue(value);
            else
                this.variables[name.Name] = new RuntimeVariable(name, value);
        }

        /// <summary>The services of a run are the context's own (it records unit tests).</summary>
        public Task<TService> TryGetServiceAsync<TService>() where TService : class => Task.FromResult(this as TService);

        public INestedOtterScript CreateNestedOtterScript(string scriptText) => new NestedOtterScript(this, Compiler.Compile(new StringReader(scriptText)));

        /// <summary>Adds a row to the UnitTests table of the store, for the execution and build in context.</summary>
        public Task RecordUnitTestAsync(string groupName, string testName, UnitTestStatus status, string details, DateTimeOffset endTime, TimeSpan duration)
        {
            DB.Table("UnitTests").Add(JObject.FromObject(new
            {
                Execution_Id = this.ExecutionId,
                Build_Id = this.BuildId,
                Group_Name = groupName,
                Test_Name = testName,
                TestStatus_Name = status.ToString(),
                Details_Text = details,
                TestEnded_Date = endTime,
                Duration_Seconds = duration.TotalSeconds,
            }));
            return Task.CompletedTask;
        }
    }
}
