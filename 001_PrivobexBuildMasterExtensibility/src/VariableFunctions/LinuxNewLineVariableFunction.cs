/*
 * Script variable function that always returns a single line-feed character, the Unix line ending,
 * whatever the server's platform.
 */
using Privobex.Extensibility.VariableFunctions;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [ScriptAlias("LinuxNewLine")]
    [Undisclosed]
    public sealed class LinuxNewLineVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return "\n";
        }
    }
}
