/*
 * Two script functions that read the current execution. One returns the user who created the
 * linked deployment execution, and the other returns the agent's base directory for this execution
 * with a trailing separator. CS0612 obsolete-member warnings are turned off for the whole file and
 * turned back on at its end.
 */
#pragma warning disable CS0612
using System;
using System.ComponentModel;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.BuildMaster.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Privobex.Documentation.Tag("executions")]
    [ScriptAlias("ExecutionUser")]
    [Description("user name that initiated the current execution")]
    public sealed class ExecutionUserVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (!context.ExecutionId.HasValue)
                return string.Empty;

            var execution = DB.Builds_GetPipelineStageTargetExecution(context.ExecutionId);
            // A missing stage target execution row and a row with no deployment execution ID both
            // end here.
            if (execution?.PipelineStageDeploymentExecution_Id == null)
                return string.Empty;//if not a deployment execution, return empty

            // The user name comes from the deployment execution row, not from the stage target
            // execution row.
            return DB.Executions_GetExecution(execution.PipelineStageDeploymentExecution_Id)?.CreatedBy_User_Name;
        }
    }

    [ScriptAlias("ApplicationDirectory")]
    [Undisclosed]
    public sealed class ApplicationDirectoryVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // The context is used in two roles: as an operation execution context to reach the
            // agent, and as a BuildMaster context passed to GetExecutionBaseDirectory.
            var executionContext = context as IOperationExecutionContext;
            var buildMasterContext = context as IBuildMasterContext;
            // The trailing separator lets a script append a file name directly to the result.
            return PathEx.EnsureTrailingDirectorySeparator(AgentExtensions.GetExecutionBaseDirectory(executionContext.Agent.GetService<IFileOperationsExecuter>(), buildMasterContext));
        }
    }
}
#pragma warning restore CS0612 // Type or member is obsolete
