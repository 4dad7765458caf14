/*
 * Returns an action execution context's target directory as stored, with no separator added. Any
 * other context type yields null.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Undisclosed]
    [ScriptAlias("TargetDirectory")]
    [LegacyAlias("TRGTDIR")]
    public sealed class TargetDirectoryVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return (context as IAgentBasedActionExecutionContext)?.TargetDirectory;
        }
    }
}
