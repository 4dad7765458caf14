// Plain stand-in of the host's data layer: rows that promotion requirements read (issues, change controls, unit test
// results, change scripts).
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Applications_Extended
    {
        public int? IssueTracking_Provider_Id { get; set; }
        public DateTime? Issues_LastSynchronized_Date { get; set; }
    }

    public partial class Issues_Extended
    {
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string IssueTracker_IssueStatus_Text { get; set; }
        public bool Closed_Indicator { get; set; }
    }

    public partial class ChangeControls_Extended
    {
        public int ChangeControl_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Group_Name { get; set; }
    }

    /// <summary>An environment a change control must be performed in.</summary>
    public partial class ChangeControlEnvironments_Extended
    {
        public int ChangeControl_Id { get; set; }
        public int Environment_Id { get; set; }
    }

    /// <summary>A change control performed in an environment.</summary>
    public partial class ChangeControlPerformances_Extended
    {
        public int ChangeControl_Id { get; set; }
        public int Environment_Id { get; set; }
    }

    public partial class Executions_Extended
    {
        public int PipelineStageTarget_Index { get; set; }
    }

    public partial class BuildTestResults_Extended
    {
        public int Execution_Id { get; set; }
        public string Group_Name { get; set; }
        public string Test_Name { get; set; }
        public string TestStatus_Code { get; set; }
    }

    public partial class DatabaseChangeScripts_Extended
    {
        public int Script_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Script_Name { get; set; }
    }

    /// <summary>A run of a change script in an environment.</summary>
    public partial class DatabaseChangeScriptExecutions_Extended
    {
        public int Script_Id { get; set; }
        public int Environment_Id { get; set; }
        public bool Success_Indicator { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class TestStatusCodes
    {
        public const string Passed = "P", Inconclusive = "I";
    }
}
