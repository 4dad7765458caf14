/*
 * Reports whether the current build has more than one target execution recorded for the pipeline
 * stage of the execution in context.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [ScriptAlias("IsReexecution")]
    [Description("true if the current execution is a redeployment")]
    [Tag("executions")]
    public sealed class IsReexecutionVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            // The stage is found from the current execution and then used, together with the
            // context's build, to fetch that stage's target executions.
            PipelineStageTargetExecutions_Extended pipelineStageTargetExecution = DB.Builds_GetPipelineStageTargetExecution(context.ExecutionId);

            // Take(2) stops after two rows, which is enough to decide the answer: one execution
            // gives false, while two or more, say three, give true.
            return DB.Builds_GetStageTargetExecutions(null, null, null, stdContext.BuildId, pipelineStageTargetExecution.PipelineStage_Name).Take(2).Count() > 1;
        }
    }
}
