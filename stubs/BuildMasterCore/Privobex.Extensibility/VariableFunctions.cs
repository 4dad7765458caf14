// Plain stand-in of the host's SDK (Privobex.Extensibility.VariableFunctions): not the real server.
using System.Collections;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions
{
    /// <summary>What a variable function is evaluated in.</summary>
    public partial interface IVariableFunctionContext
    {
        int? ProjectId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ExecutionId { get; }
    }

    public abstract partial class VariableFunction
    {
        public abstract RuntimeValue Evaluate(IVariableFunctionContext context);
    }

    public abstract partial class ScalarVariableFunction : VariableFunction
    {
        public override RuntimeValue Evaluate(IVariableFunctionContext context) => RuntimeValue.FromObject(this.EvaluateScalar(context));
        protected abstract object EvaluateScalar(IVariableFunctionContext context);
    }

    public abstract partial class VectorVariableFunction : VariableFunction
    {
        public override RuntimeValue Evaluate(IVariableFunctionContext context) => new RuntimeValue((this.EvaluateVector(context) ?? new object[0]).Cast<object>().Select(RuntimeValue.FromObject));
        protected abstract IEnumerable EvaluateVector(IVariableFunctionContext context);
    }

    /// <summary>A function that the engine evaluates asynchronously where it can.</summary>
    public partial interface IAsyncVariableFunction
    {
        ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context);
    }

    /// <summary>Position of a property in the function's argument list.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class VariableFunctionParameterAttribute : Attribute
    {
        public VariableFunctionParameterAttribute(int index) => this.Index = index;
        public int Index { get; }
        public bool Optional { get; set; }
    }

    public partial class VariableFunctionArgumentException : ArgumentException
    {
        private readonly string message;
        public VariableFunctionArgumentException(string message) : base(message) => this.message = message;
        public VariableFunctionArgumentException(string message, string paramName) : base(message, paramName) => this.message = message;
        /// <summary>The message alone, as the engine logs it.</summary>
        public override string Message => this.message;
    }

    public partial class VariableFunctionArgumentMissingException : VariableFunctionArgumentException
    {
        public VariableFunctionArgumentMissingException(string paramName) : base("Missing argument: " + paramName, paramName) { }
    }
}
