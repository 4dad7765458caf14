// Plain stand-in of the host's variable engine: expands $Name, ${Name} and $Function(args) against the variables of the
// store and the variable functions of the loaded extensions.
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>A text with variable references, evaluated against a context.</summary>
    public sealed partial class VariableExpressionTree
    {
        private static readonly Regex Reference = new(@"\$(?:\{(?<n>\w+)\}|(?<n>\w+)(?:\((?<a>[^()]*)\))?)");
        private readonly string text;
        private VariableExpressionTree(string text) => this.text = text;

        public static VariableExpressionTree Parse(string text, string variableSupportCode) => new(text ?? string.Empty);

        /// <summary>The text with each reference replaced; a reference that names nothing fails, except in legacy evaluation,
        /// which hands it back as written.</summary>
        public RuntimeValue Evaluate(IVariableEvaluationContext context)
        {
            var whole = Reference.Match(this.text);
            if (whole.Success && whole.Length == this.text.Length)
                return Resolve(whole, context);
            return Reference.Replace(this.text, m => Resolve(m, context).ToString());
        }

        private static RuntimeValue Resolve(Match m, IVariableEvaluationContext context)
        {
            string name = m.Groups["n"].Value;
            if (!m.Groups["a"].Success && context.TryGetVariableValue(name) is RuntimeValue value)
                return value;
            var function = VariableFunctionRegistry.Create(name);
            if (function == null && context is LegacyVariableEvaluationContext)
                return m.Value;
            if (function == null)
                throw new KeyNotFoundException("Variable or function not found: $" + name);
            VariableFunctionRegistry.SetArguments(function, m.Groups["a"].Success ? m.Groups["a"].Value.Split(',').Select(a => a.Trim()).Where(a => a != string.Empty).ToArray() : new string[0]);
            return function.Evaluate((context as LegacyVariableEvaluationContext)?.Context as IVariableFunctionContext ?? context as IVariableFunctionContext);
        }
    }

    /// <summary>The variables in scope of a legacy context: rows of the Variables table whose scope columns are empty or match.</summary>
    public sealed partial class LegacyVariableEvaluationContext : IVariableEvaluationContext
    {
        public LegacyVariableEvaluationContext(IGenericBuildMasterContext context, IDictionary<string, string> variables = null)
        {
            this.Context = context;
            this.Variables = variables;
        }

        public IGenericBuildMasterContext Context { get; }
        public IDictionary<string, string> Variables { get; }

        public RuntimeValue? TryGetVariableValue(string name)
        {
            if (this.Variables != null && this.Variables.TryGetValue(name, out var v))
                return v;
            var build = DB.Builds_GetBuild(this.Context.ApplicationId, this.Context.ReleaseNumber, this.Context.BuildNumber);
            return VariableScopes.Find(name, this.Context.ApplicationId, build?.Release_Id, build?.Build_Id, this.Context.EnvironmentId, this.Context.ServerId);
        }
    }

    public static partial class VariableScopes
    {
        /// <summary>The most specific variable of that name whose every scope column is empty or equal to the context's.</summary>
        public static RuntimeValue? Find(string name, int? applicationId, int? releaseId, int? buildId, int? environmentId, int? serverId)
        {
            static bool fits(int? column, int? value) => column == null || column == value;
            var row = DB.Rows<ScopedVariables>("Variables")
                .Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)
                    && fits(v.Application_Id, applicationId) && fits(v.Release_Id, releaseId) && fits(v.Build_Id, buildId) && fits(v.Environment_Id, environmentId) && fits(v.Server_Id, serverId))
                .OrderByDescending(v => new int?[] { v.Application_Id, v.Release_Id, v.Build_Id, v.Environment_Id, v.Server_Id }.Count(c => c != null))
                .FirstOrDefault();
            return row == null ? (RuntimeValue?)null : new BuildMaster.Variables.BuildMasterVariable(row).Value;
        }

        private sealed class ScopedVariables : Variables_Extended
        {
            public int? Application_Id { get; set; }
            public int? Release_Id { get; set; }
            public int? Environment_Id { get; set; }
            public int? Server_Id { get; set; }
        }
    }
}

namespace Privobex.BuildMaster.Variables
{
    /// <summary>A variable row: a value in OtterScript literal form (@(a, b) is a vector, anything else a scalar).</summary>
    public sealed partial class BuildMasterVariable
    {
        public BuildMasterVariable(Variables_Extended row)
        {
            this.Name = row.Variable_Name;
            var text = row.Variable_Value ?? string.Empty;
            this.Value = text.StartsWith("@(") && text.EndsWith(")")
                ? new RuntimeValue(text.Substring(2, text.Length - 3).Split(',').Select(s => s.Trim()).Where(s => s != string.Empty).Select(s => (RuntimeValue)s))
                : text;
        }

        public string Name { get; }
        public RuntimeValue Value { get; }
    }
}

namespace Privobex.Extensibility.VariableFunctions
{
    /// <summary>The server's registry of variable functions: every VariableFunction of the loaded assemblies, by script alias.</summary>
    public static partial class VariableFunctionRegistry
    {
        public static Type Find(string alias) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .Where(t => typeof(VariableFunction).IsAssignableFrom(t) && !t.IsAbstract)
            .FirstOrDefault(t => t.GetCustomAttributes<ScriptAliasAttribute>().Any(a => string.Equals(a.Alias, alias, StringComparison.OrdinalIgnoreCase)));

        public static VariableFunction Create(string alias) => Find(alias) is Type t ? (VariableFunction)Activator.CreateInstance(t) : null;

        /// <summary>Sets the [VariableFunctionParameter] properties by position; a missing required one fails.</summary>
        public static void SetArguments(VariableFunction function, IReadOnlyList<string> args)
        {
            foreach (var p in function.GetType().GetProperties())
            {
                var param = p.GetCustomAttribute<VariableFunctionParameterAttribute>();
                if (param == null)
                    continue;
                if (param.Index >= args.Count)
                {
                    if (!param.Optional)
                        throw new VariableFunctionArgumentMissingException(p.Name);
                    continue;
                }
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                p.SetValue(function, type == typeof(string) ? args[param.Index] : Convert.ChangeType(args[param.Index], type, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
