// Plain stand-in of the host's execution engine (Privobex.ExecutionEngine.Executer): finds an operation of the loaded
// extensions, sets its arguments, runs it and logs; runs the statements of nested scripts the same way.
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Privobex.BuildMaster.Host;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.ExecutionEngine.Executer
{
    public static partial class OperationExecuter
    {
        /// <summary>The operation of the loaded assemblies with that script alias (Namespace::Alias), or null.</summary>
        public static Type Find(string name)
        {
            int colons = name.IndexOf("::");
            string ns = colons < 0 ? null : name.Substring(0, colons), alias = colons < 0 ? name : name.Substring(colons + 2);
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(ExecuteOperation).IsAssignableFrom(t) && !t.IsAbstract)
                .FirstOrDefault(t => t.GetCustomAttributes<ScriptAliasAttribute>().Any(a => Eq(a.Alias, alias)) && (ns == null || Eq(t.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace, ns)));
        }

        /// <summary>Sets the arguments, runs the operation and logs what fails; gives the status of the run.</summary>
        public static async Task<ExecutionStatus> RunAsync(ExecuteOperation operation, IEnumerable<KeyValuePair<string, string>> arguments, OperationExecutionContext context)
        {
            operation.Sink = context.Log;
            try
            {
                SetArguments(operation, arguments, context);
                await operation.ExecuteAsync(context).ConfigureAwait(false);
                return context.Log.Status;
            }
            catch (ExecutionFailureException ex)
            {
                context.Log.LogError(ex.Message);
                return ExecutionStatus.Error;
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
            {
                context.Log.LogError("The execution was canceled.");
                return ExecutionStatus.Error;
            }
            catch (Exception ex)
            {
                context.Log.LogError(ex.Message);
                return ExecutionStatus.Faulted;
            }
        }

        /// <summary>Sets each property by one of its script aliases (a null name: the [DefaultProperty]), the others by
        /// their [DefaultValue]; a [Required] property left unset fails.</summary>
        private static void SetArguments(ExecuteOperation operation, IEnumerable<KeyValuePair<string, string>> arguments, IOperationExecutionContext context)
        {
            var type = operation.GetType();
            var properties = type.GetProperties().Where(p => p.CanWrite).ToList();
            var set = new HashSet<PropertyInfo>();
            foreach (var argument in arguments)
            {
                var property = argument.Key == null
                    ? properties.FirstOrDefault(p => p.Name == type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name)
                    : properties.FirstOrDefault(p => p.GetCustomAttributes<ScriptAliasAttribute>().Any(a => Eq(a.Alias, argument.Key)));
                if (property == null)
                    throw new ExecutionFailureException($"Unknown argument {argument.Key ?? "(default)"}.");
                try
                {
                    property.SetValue(operation, Convert(ScriptText.Evaluate(argument.Value, context), property.PropertyType));
                }
                catch (Exception ex) when (ex is not ExecutionFailureException)
                {
                    throw new ExecutionFailureException($"Invalid value of {argument.Key ?? property.Name}: {ex.Message}");
                }
                set.Add(property);
            }

            // An argument left out takes its [DefaultValue]; a text default is a script literal ("$Commit").
            foreach (var property in properties.Where(p => !set.Contains(p) && p.GetCustomAttribute<DefaultValueAttribute>()?.Value != null))
            {
                var value = property.GetCustomAttribute<DefaultValueAttribute>().Value;
                try
                {
                    property.SetValue(operation, value is string text ? Convert(ScriptText.Evaluate(text, context), property.PropertyType) : value);
                }
                catch (Exception ex)
                {
                    throw new ExecutionFailureException($"Invalid value of {property.GetCustomAttribute<ScriptAliasAttribute>()?.Alias ?? property.Name}: {ex.Message}");
                }
            }

            var missing = properties.FirstOrDefault(p => p.IsDefined(typeof(RequiredAttribute)) && !set.Contains(p));
            if (missing != null)
                throw new ExecutionFailureException($"Missing required argument {missing.GetCustomAttribute<ScriptAliasAttribute>()?.Alias ?? missing.Name}.");
        }

        private static object Convert(RuntimeValue value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(RuntimeValue))
                return value;
            if (type == typeof(string))
                return value.ToString();
            if (type == typeof(System.Security.SecureString))
                return AH.CreateSecureString(value.ToString());
            if (type.IsAssignableFrom(typeof(Dictionary<string, RuntimeValue>)))
                return value.AsDictionary()?.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase) ?? throw new FormatException("a map is expected.");
            if (type.IsAssignableFrom(typeof(List<string>)))
                return value.AsEnumerable().Select(v => v.ToString()).ToList();
            if (type.IsEnum)
                return Enum.Parse(type, value.AsString(), true);
            return System.Convert.ChangeType(value.AsString(), type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The log of an execution: writes each message as "Level: text" (a nested log hands them to its parent)
    /// and keeps the status they give.</summary>
    public sealed partial class ExecutionLog : ILogSink
    {
        private readonly TextWriter writer;
        private readonly ExecutionLog parent;

        public ExecutionLog(TextWriter writer) => this.writer = writer;
        public ExecutionLog(ExecutionLog parent) => this.parent = parent;

        /// <summary>Error once an error was logged, Warning once a warning was, else Normal.</summary>
        public ExecutionStatus Status { get; private set; }

        public void Log(IMessage message)
        {
            var status = message.Level >= MessageLevel.Error ? ExecutionStatus.Error : message.Level >= MessageLevel.Warning ? ExecutionStatus.Warning : ExecutionStatus.Normal;
            if (status > this.Status)
                this.Status = status;
            if (this.parent != null)
                this.parent.Log(message);
            else
                lock (this.writer)
                    this.writer.WriteLine($"{message.Level}: {message.Message}");
        }
    }

    /// <summary>A script run inside an execution, in its own variable scope; it stops at the first statement that fails.</summary>
    internal sealed partial class NestedOtterScript : INestedOtterScript
    {
        private readonly OperationExecutionContext parent;
        private Dictionary<RuntimeVariableName, IRuntimeVariable> variables = new();
        private ExecuteOperation current;

        public NestedOtterScript(OperationExecutionContext parent, ScriptProcessorOutput script)
        {
            this.parent = parent;
            this.CompiledScript = script;
        }

        public ScriptProcessorOutput CompiledScript { get; }
        public OperationProgress GetProgress() => this.current?.GetProgress();
        public void SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables) => this.variables = variables;

        public async Task<ExecutionStatus> ExecuteAsync(CancellationToken cancellationToken)
        {
            var context = new OperationExecutionContext(this.parent, new ExecutionLog(this.parent.Log), cancellationToken);
            foreach (var variable in this.variables.Values)
                context.AddVariable(variable);

            foreach (var statement in this.CompiledScript.Statements)
            {
                if (statement.OperationName == null)
                {
                    try
                    {
                        context.SetVariableValue(new RuntimeVariableName(statement.VariableName, RuntimeValueType.Value), ScriptText.Evaluate(statement.Value, context));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        context.Log.LogError(ex.Message);
                        return ExecutionStatus.Error;
                    }
                }

                var type = OperationExecuter.Find(statement.OperationName);
                if (type == null)
                {
                    context.Log.LogError("Unknown operation: " + statement.OperationName);
                    return ExecutionStatus.Error;
                }

                this.current = (ExecuteOperation)Activator.CreateInstance(type);
                var status = await OperationExecuter.RunAsync(this.current, statement.Arguments, context).ConfigureAwait(false);
                if (status >= ExecutionStatus.Error)
                    return status;
            }

            return context.Log.Status;
        }
    }
}
