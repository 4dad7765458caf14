/*
 * Returns the temp directory held by an action execution context, unchanged. Any other context
 * type yields null, because the cast gives null and the null-conditional access passes it through.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Undisclosed]
    [ScriptAlias("TempDirectory")]
    [LegacyAlias("WRKDIR")]
    public sealed class TempDirectoryVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return (context as IAgentBasedActionExecutionContext)?.TempDirectory;
        }
    }
}
