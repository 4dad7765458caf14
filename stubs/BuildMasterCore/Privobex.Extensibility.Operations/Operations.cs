// Plain stand-in of the host's SDK (Privobex.Extensibility.Operations): not the real server.
namespace Privobex.Extensibility.Operations
{
    using Privobex.ExecutionEngine;
    using Privobex.Extensibility.Agents;

    /// <summary>What an operation runs in.</summary>
    public partial interface IOperationExecutionContext
    {
        string WorkingDirectory { get; }
        Agent Agent { get; }
        RuntimeValue ExpandVariables(string text);
    }
}
