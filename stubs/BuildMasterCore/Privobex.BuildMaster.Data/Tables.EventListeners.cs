// Plain stand-in of the host's data layer: the columns and tables that event listeners read.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class PipelineStageTargetExecutions_Extended
    {
        public int? Environment_Id { get; set; }
        public string ExecutionStatus_Code { get; set; }
    }

    /// <summary>A scope (a named part) of an execution's log; scopes nest by Parent_Scope_Sequence.</summary>
    public partial class ScopedExecutionLogs
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int? Parent_Scope_Sequence { get; set; }
        /// <summary>UTF-8.</summary>
        public byte[] Scope_Name { get; set; }
    }

    public partial class ScopedExecutionLogEntries
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int LogEntry_Sequence { get; set; }
        public int LogEntry_Level { get; set; }
        /// <summary>UTF-8.</summary>
        public byte[] LogEntry_Text { get; set; }
    }

    public partial class Plans_Extended
    {
        public bool Active_Indicator { get; set; } = true;
        /// <summary>The plan's OtterScript.</summary>
        public string Plan_Text { get; set; }
    }
}
