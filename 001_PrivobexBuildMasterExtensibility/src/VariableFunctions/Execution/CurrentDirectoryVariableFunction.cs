/*
 * Returns the directory an execution is working in, as a script variable function usable in any
 * scope. Operation contexts supply their working directory, and legacy agent-based action contexts
 * supply their source directory.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [ScriptAlias("CurrentDirectory")]
    [ScriptAlias("WorkingDirectory")]
    [Description("Returns the current working directory for an operation, or the equivalent value of $SourceDirectory for a legacy action.")]
    [VariableFunctionProperties(Scope = VariableFunctionScope.All, Category = "Execution")]
    public sealed class CurrentDirectoryVariableFunction : ScalarVariableFunctionBase
    {
        protected override object EvaluateScalar(IGenericBuildMasterContext context)
        {
            // The operation context is tried first. If the context is neither type, or the chosen
            // property is null, dir is null.
            string dir = (context as IOperationExecutionContext)?.WorkingDirectory ??
                (context as IAgentBasedActionExecutionContext)?.SourceDirectory;
            // The returned path is normalized to end with a directory separator.
            return PathEx.EnsureTrailingDirectorySeparator(dir);
        }
    }
}
