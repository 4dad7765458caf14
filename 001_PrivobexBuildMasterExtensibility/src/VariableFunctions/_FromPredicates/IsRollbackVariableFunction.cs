/*
 * Decides whether the build in context counts as a rollback at the pipeline stage of the current
 * execution. It loads the build's build and release sequence numbers and all of the application's
 * builds. It returns true as soon as any later build has a completed promotion to the same stage.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [ScriptAlias("IsRollback")]
    [Description("true if a build from an earlier release is redeployed to a stage")]
    [Tag("executions")]
    public sealed class IsRollbackVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");
            Builds_Extended build = DB.Builds_GetBuildById(stdContext.BuildId);
            long buildNum = build.Build_Sequence;
            IEnumerable<Builds_Extended> builds = DB.Builds_GetBuilds(stdContext.ApplicationId);
            long releaseNum = DB.Releases_GetReleaseSlim(stdContext.ApplicationId, build.Release_Number).Release_Sequence;
            PipelineStageTargetExecutions_Extended pipelineStageTargetExecution = DB.Builds_GetPipelineStageTargetExecution(context.ExecutionId);

            foreach (Builds_Extended candidate in builds)
            {
                long r = candidate.Release_Sequence ?? 0;
                // A candidate counts as later when its release sequence is higher, or when it is
                // equal and the build sequence is higher; a missing release sequence counts as 0.
                // With the current build at release 4, build 2, a candidate at 4/3 is checked,
                // while one at 3/9 is skipped.
                if (!(r > releaseNum || (r == releaseNum && candidate.Build_Sequence > buildNum)))
                    continue;
                var promos = DB.Builds_GetPromotions(candidate.Build_Id);
                foreach (var promo in promos)
                    if (promo.PipelineStage_Name == pipelineStageTargetExecution.PipelineStage_Name && promo.PromotionStatus_Name == "Completed")
                        return true;
            }
            return false;
        }
    }
}
