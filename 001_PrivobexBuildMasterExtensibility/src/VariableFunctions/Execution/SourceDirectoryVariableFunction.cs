/*
 * Returns the source directory with a trailing separator. It takes an operation context's working
 * directory or, failing that, an action context's source directory.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Undisclosed]
    [ScriptAlias("SourceDirectory")]
    [LegacyAlias("SRCDIR")]
    public sealed class SourceDirectoryVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // A null here, from either the cast or the property, lets the action context be tried
            // next. Only a non-null working directory stops the fallback.
            string sourcePath = (context as IOperationExecutionContext)?.WorkingDirectory;
            if (sourcePath == null)
                sourcePath = (context as IAgentBasedActionExecutionContext)?.SourceDirectory;

            return PathEx.EnsureTrailingDirectorySeparator(sourcePath);
        }
    }
}
