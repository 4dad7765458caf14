/*
 * Gives the name of the pipeline stage for the execution in context, for scripts as
 * $PipelineStageName.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [ScriptAlias("PipelineStageName")]
    [Description("name of the pipeline stage in context")]
    [Tag("pipelines")]
    public sealed class PipelineStageNameVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // The stage name comes from the build target execution when one exists, otherwise from
            // the deployment execution. If neither gives a name, the result is an empty string.
            var buildTarget = DB.Builds_GetPipelineStageTargetExecution(context.ExecutionId)?.PipelineStage_Name;
            return buildTarget ?? DB.Executions_GetPipelineStageDeploymentExecution(context.ExecutionId)?.PipelineStage_Name ?? string.Empty;
        }
    }
}
