// Plain stand-in of the host's data layer: the columns and tables that legacy actions read.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Releases_Slim
    {
        public string Application_Name { get; set; }
        /// <summary>The id of the release's pipeline (by its Pipeline_Name).</summary>
        public int? Pipeline_Id => global::Privobex.BuildMaster.Pipelines.PipelineCache.GetPipeline(this.Application_Id, this.Pipeline_Name).Pipeline?.Pipeline_Id;
    }

    /// <summary>An execution with its build, release, application, environment and promotion.</summary>
    public partial class BuildExecutions_Extended : Executions_Extended
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public string ReleaseStatus_Name { get; set; }
        public string BuildStatus_Name { get; set; }
        public string PromotionStatus_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        public DateTime CreatedOn_Date { get; set; }
    }

    public partial class Issues_Extended
    {
        public int Issue_Id { get; set; }
        public string IssueTracker_IssueId_Text { get; set; }
        public string Title_Text { get; set; }
        public string Description_Text { get; set; }
    }

    public partial class ReleaseNotes_Extended
    {
        public int Release_Id { get; set; }
        public int? Build_Id { get; set; }
        public int ReleaseNote_Sequence { get; set; }
        public string Notes_Text { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public string ModifiedBy_User_Name { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
    }

    public partial class ChangeControls_Extended
    {
        public string ChangeControl_Name { get; set; }
        public string Principal_Name { get; set; }
    }

    public partial class Pipelines
    {
        public int Pipeline_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Pipeline_Name { get; set; }
    }

    public partial class DeploymentPlans
    {
        public int DeploymentPlan_Id { get; set; }
        public string DeploymentPlan_Name { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }

    /// <summary>An action of a plan: the persisted object XML of the action, run in sequence.</summary>
    public partial class DeploymentPlanActions
    {
        public int DeploymentPlan_Id { get; set; }
        public int Action_Sequence { get; set; }
        public string Action_Configuration { get; set; }
    }

    public partial class Variables_Extended
    {
        public string ValueType_Code { get; set; }
        public bool Sensitive_Indicator { get; set; }
        public bool EvaluateVariables_Indicator { get; set; }
    }

    /// <summary>A variable with its scope: a row of Variables or, for an execution, of ExecutionVariables.</summary>
    public partial class VariableDefinitions
    {
        public string Variable_Name { get; set; }
        public string Variable_Value { get; set; }
        public int? Environment_Id { get; set; }
        public int? Server_Id { get; set; }
        public int? ServerRole_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public int? Release_Id { get; set; }
        public int? Build_Id { get; set; }
        public int? Execution_Id { get; set; }
        public string Value_Text => this.Variable_Value;
        public string Scope_Code { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
    }

    /// <summary>A task of an execution that a user or a member of a group marks as performed.</summary>
    public partial class ManualActions
    {
        public int Execution_Id { get; set; }
        public int Action_Sequence { get; set; }
        public string Principal_Name { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public string Completed_User_Name { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>Scopes of variable definitions (one letter each).</summary>
    public static partial class VariableScope
    {
        public const string Release = "R", Build = "B", Promotion = "P", Execution = "E", Application = "A", Environment = "V", Server = "S", System = "G";
        public static string GetName(string code) => code switch
        {
            Release => "Release",
            Build => "Build",
            Promotion => "Promotion",
            Execution => "Execution",
            Application => "Application",
            Environment => "Environment",
            Server => "Server",
            System => "System",
            ApplicationGroup => "ApplicationGroup",
            Deployable => "Deployable",
            _ => null,
        };
    }

    /// <summary>Statuses of finished executions, as the store names them.</summary>
    public static partial class LegacyExecutionStatus
    {
        public const string Succeeded = "Normal", Failed = "Error";
    }

    public static partial class PromotionStatus
    {
        /// <summary>A promotion whose deployment has not run yet.</summary>
        public const string AwaitingExecution = Pending;
    }
}
