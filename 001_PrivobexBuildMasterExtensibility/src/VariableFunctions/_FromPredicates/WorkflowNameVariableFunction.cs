/*
 * Looks up the current execution record by the context's execution ID and returns the name of its
 * pipeline.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [ScriptAlias("PipelineName")]
    [ScriptAlias("WorkflowName")]
    [Description("Returns the name of the current pipeline.")]
    public sealed class WorkflowNameVariableFunction : ScalarVariableFunctionBase
    {
        protected override object EvaluateScalar(IGenericBuildMasterContext context)
        {
            var execution = DB.Builds_GetExecution(context.ExecutionId);
            // If no execution is found, or it has no pipeline name, the result is an empty string.
            return execution?.Pipeline_Name ?? string.Empty;
        }
    }
}
