/*
 * Script variable function that always returns carriage return plus line feed, the Windows line
 * ending, whatever the server's platform.
 */
using Privobex.Extensibility.VariableFunctions;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [ScriptAlias("WindowsNewLine")]
    [Undisclosed]
    public sealed class WindowsNewLineVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return "\r\n";
        }
    }
}
