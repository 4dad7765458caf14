/*
 * Gives the base working directory for the execution model in use. Operation contexts ask the
 * agent's file operations service, action contexts carry the path directly, and any other context
 * yields null.
 */
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Undisclosed]
    [ScriptAlias("BaseWorkingDirectory")]
    [LegacyAlias("ROOTDIR")]
    public sealed class BaseWorkingDirectoryVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // Operation contexts are tested first. Only this branch adds a trailing separator; the
            // action branch returns its path as stored.
            if (context is IOperationExecutionContext operationContext)
                return PathEx.EnsureTrailingDirectorySeparator(FileOperationsExecuter.GetBaseWorkingDirectory(operationContext.Agent.GetService<IFileOperationsExecuter>()));
            else if (context is IAgentBasedActionExecutionContext actionContext)
                return actionContext.BaseWorkingDirectory;

            return null;
        }
    }
}
