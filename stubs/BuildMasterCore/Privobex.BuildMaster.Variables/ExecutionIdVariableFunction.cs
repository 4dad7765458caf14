// Plain stand-in of the host server: its built-in $ExecutionId function (the execution in context).
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Variables
{
    [ScriptAlias("ExecutionId")]
    public sealed partial class ExecutionIdVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context) => context.ExecutionId;
    }
}
