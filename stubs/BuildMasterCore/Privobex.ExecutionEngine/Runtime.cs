// Plain stand-in of the host's execution engine (Privobex.ExecutionEngine): runtime variables, statuses and processed
// strings. Not the real server.
using System.IO;
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine
{
    /// <summary>The name of a runtime variable; names are compared ignoring case.</summary>
    public sealed partial class RuntimeVariableName : IEquatable<RuntimeVariableName>
    {
        private static readonly Regex ValidName = new(@"^[A-Za-z_][\w-]*$");

        public RuntimeVariableName(string name, RuntimeValueType type)
        {
            if (name == null || !ValidName.IsMatch(name))
                throw new ArgumentException($"\"{name}\" is not a valid variable name.");
            this.Name = name;
            this.Type = type;
        }

        public string Name { get; }
        public RuntimeValueType Type { get; }

        public bool Equals(RuntimeVariableName other) => string.Equals(this.Name, other?.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RuntimeVariableName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
        public override string ToString() => "$" + this.Name;
    }

    public partial interface IRuntimeVariable
    {
        RuntimeVariableName Name { get; }
        RuntimeValue GetValue();
    }

    public partial interface ISettableRuntimeVariable : IRuntimeVariable
    {
        void SetValue(RuntimeValue value);
    }

    /// <summary>A variable set by a script.</summary>
    public sealed partial class RuntimeVariable : ISettableRuntimeVariable
    {
        private RuntimeValue value;

        public RuntimeVariable(RuntimeVariableName name, RuntimeValue value)
        {
            this.Name = name;
            this.value = value;
        }

        public RuntimeVariableName Name { get; }
        public RuntimeValue GetValue() => this.value;
        public void SetValue(RuntimeValue value) => this.value = value;
    }

    /// <summary>How an execution (or a nested script) ended, from best to worst.</summary>
    public enum ExecutionStatus { Normal, Warning, Error, Faulted }
}

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>A value in its script text form: a scalar as is, @(a, b) for a vector, %(k: v) for a map.</summary>
    public sealed partial class ProcessedString
    {
        private readonly RuntimeValue value;
        private ProcessedString(RuntimeValue value) => this.value = value;

        public static ProcessedString FromRuntimeValue(RuntimeValue value) => new(value);
        public void Write(TextWriter writer) => writer.Write(this.ToString());
        public override string ToString() => this.value.ToString();
    }
}
