// Plain stand-in of the host's data layer: the procedures that legacy predicates call, on the store's rows (older
// execution logs, executions, promotions, variables).
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>The older execution with its actions, each flagged when one of its log entries is a warning (level 20).</summary>
        public static ExecutionLogData Builds_GetExecutionExtended(int? executionId)
        {
            var data = Builds_GetExecutionLog(executionId.GetValueOrDefault());
            foreach (var a in data.BuildExecution_ActionGroupActions)
                a.WarningLogEntry_Indicator = data.BuildExecution_ActionGroupActionLogEntries.Any(l => l.BuildExecution_ActionGroupAction_Id == a.BuildExecution_ActionGroupAction_Id && l.LogEntry_Level == 20);
            return data;
        }

        /// <summary>The executions of a build in one pipeline stage (every stage when null).</summary>
        public static List<Executions_Extended> Builds_GetExecutions(int? applicationId, string releaseNumber, string buildNumber, string pipelineStageName) =>
            Builds_GetExecutions(applicationId, releaseNumber, buildNumber).Where(e => pipelineStageName == null || Eq(e.PipelineStage_Name, pipelineStageName)).ToList();

        public static BuildPromotions_Extended[] Builds_GetPromotions(int? applicationId, string releaseNumber, string buildNumber) =>
            Builds_GetPromotions(Builds_GetBuild(applicationId, releaseNumber, buildNumber)?.Build_Id);

        /// <summary>The variables declared in the store, of the application when given.</summary>
        public static Variables_Extended[] Variables_GetVariableDeclarations(int? applicationId) => Variables_GetVariableDeclarations(applicationId, null, null, null);
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    public partial class BuildExecution_ActionGroupActions
    {
        public bool WarningLogEntry_Indicator { get; set; }
    }

    public partial class Applications_Extended
    {
        /// <summary>Which variable syntax the application uses (VariableSupportCodes).</summary>
        public string VariableSupport_Code { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class VariableSupportCodes
    {
        /// <summary>The older name of the legacy (%name%) syntax.</summary>
        public const string Old = Legacy;
    }
}
