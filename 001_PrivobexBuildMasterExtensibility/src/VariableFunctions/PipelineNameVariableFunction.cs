/*
 * Gives the name of the pipeline for the execution in context, under either alias, $PipelineName
 * or $WorkflowName.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [ScriptAlias("PipelineName")]
    [ScriptAlias("WorkflowName")]
    [Description("name of the pipeline in context")]
    [Tag("pipelines")]
    public sealed class PipelineNameVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // An execution with no pipeline stage target record yields an empty string rather than
            // an error.
            var targetExec = DB.Builds_GetPipelineStageTargetExecution(context.ExecutionId);
            return targetExec?.Pipeline_Name ?? string.Empty;
        }
    }
}
