// Plain stand-in of the host's data layer: the procedures that event listeners call (tables ExecutionLogScopes and
// ExecutionLogEntries, whose names and texts are stored as text, and Plans).
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static IList<ScopedExecutionLogs> Executions_GetExecutionLogScopes(int executionId) => Table("ExecutionLogScopes")
            .Where(r => (int)r["Execution_Id"] == executionId)
            .Select(r => new ScopedExecutionLogs
            {
                Execution_Id = executionId,
                Scope_Sequence = (int)r["Scope_Sequence"],
                Parent_Scope_Sequence = (int?)r["Parent_Scope_Sequence"],
                Scope_Name = PrivobexLib.UTF8Encoding.GetBytes((string)r["Scope_Name"] ?? string.Empty),
            })
            .ToList();

        /// <summary>The execution's log entries (of one scope when given); debug entries only when asked for.</summary>
        public static IList<ScopedExecutionLogEntries> Executions_GetLogEntries(int executionId, int? scopeSequence, int? logEntrySequence, YNIndicator includeDebug) => Table("ExecutionLogEntries")
            .Where(r => (int)r["Execution_Id"] == executionId && (scopeSequence == null || (int)r["Scope_Sequence"] == scopeSequence)
                && (logEntrySequence == null || (int)r["LogEntry_Sequence"] == logEntrySequence) && (includeDebug || (int)r["LogEntry_Level"] >= 10))
            .Select(r => new ScopedExecutionLogEntries
            {
                Execution_Id = executionId,
                Scope_Sequence = (int)r["Scope_Sequence"],
                LogEntry_Sequence = (int)r["LogEntry_Sequence"],
                LogEntry_Level = (int)r["LogEntry_Level"],
                LogEntry_Text = PrivobexLib.UTF8Encoding.GetBytes((string)r["LogEntry_Text"] ?? string.Empty),
            })
            .ToList();

        /// <summary>The plans of the application and the global ones, of that type when given.</summary>
        public static Plans_Extended[] Plans_GetPlans(int? applicationId, string planTypeCode) =>
            Rows<Plans_Extended>("Plans").Where(p => (p.Application_Id == null || p.Application_Id == applicationId) && (planTypeCode == null || Eq(p.PlanType_Code, planTypeCode))).ToArray();
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class PlanTypes
    {
        public const string Deployment = "Deployment";
    }
}
