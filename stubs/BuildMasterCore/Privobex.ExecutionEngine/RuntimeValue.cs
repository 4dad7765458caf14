// Plain stand-in of the host's execution engine (Privobex.ExecutionEngine): not the real server.
namespace Privobex.ExecutionEngine
{
    public enum RuntimeValueType { Scalar, Vector, Map, Value }

    /// <summary>A script value: a scalar string, a vector of values or a map of named values.</summary>
    public readonly struct RuntimeValue
    {
        private readonly string scalar;
        private readonly IReadOnlyList<RuntimeValue> vector;
        private readonly IReadOnlyDictionary<string, RuntimeValue> map;

        public RuntimeValue(string value) : this() => this.scalar = value ?? string.Empty;
        public RuntimeValue(IEnumerable<RuntimeValue> values) : this() => this.vector = values.ToList();
        public RuntimeValue(IDictionary<string, RuntimeValue> values) : this() => this.map = new Dictionary<string, RuntimeValue>(values, StringComparer.OrdinalIgnoreCase);

        public RuntimeValueType ValueType => this.map != null ? RuntimeValueType.Map : this.vector != null ? RuntimeValueType.Vector : RuntimeValueType.Scalar;
        public IReadOnlyList<RuntimeValue> AsEnumerable() => this.vector ?? new[] { this };
        public IReadOnlyDictionary<string, RuntimeValue> AsDictionary() => this.map;
        public string AsString() => this.ValueType == RuntimeValueType.Scalar ? this.scalar ?? string.Empty : null;

        /// <summary>Converts a CLR value as the engine does: null is empty, booleans are true/false, lists become vectors.</summary>
        public static RuntimeValue FromObject(object value) => value switch
        {
            null => new RuntimeValue(string.Empty),
            RuntimeValue v => v,
            string s => new RuntimeValue(s),
            bool b => new RuntimeValue(b ? "true" : "false"),
            IDictionary<string, RuntimeValue> d => new RuntimeValue(d),
            System.Collections.IEnumerable e => new RuntimeValue(e.Cast<object>().Select(FromObject)),
            _ => new RuntimeValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)),
        };

        public static implicit operator RuntimeValue(string value) => new RuntimeValue(value);

        /// <summary>OtterScript literal form: a scalar as is, @(a, b) for vectors, %(k: v) for maps.</summary>
        public override string ToString() => this.ValueType switch
        {
            RuntimeValueType.Vector => "@(" + string.Join(", ", this.vector) + ")",
            RuntimeValueType.Map => "%(" + string.Join(", ", this.map.Select(p => p.Key + ": " + p.Value)) + ")",
            _ => this.scalar ?? string.Empty,
        };
    }
}

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>A failure the engine reports as an error of the execution, without a stack trace.</summary>
    public partial class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message) : base(message) { }
        public ExecutionFailureException(bool logError, string message) : base(message) => this.LogError = logError;
        public bool LogError { get; }
    }
}

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>What a variable expression is evaluated against.</summary>
    public partial interface IVariableEvaluationContext
    {
        /// <summary>The value of a variable, or null when it is not defined in this scope.</summary>
        RuntimeValue? TryGetVariableValue(string name);
    }
}
