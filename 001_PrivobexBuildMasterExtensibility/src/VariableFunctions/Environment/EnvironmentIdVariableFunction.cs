/*
 * Returns the environment id from the context as a string, or an empty string when the context has
 * none. Unlike the functions beside it, it accepts any context type.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Environment
{
    [Undisclosed]
    [ScriptAlias("EnvironmentId")]
    [LegacyAlias("ENVID")]
    public sealed class EnvironmentIdVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return context.EnvironmentId?.ToString() ?? string.Empty;
        }
    }
}
