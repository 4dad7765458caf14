// Plain stand-in of the host's data layer: the columns and tables that notifiers and triggers read (the older,
// workflow form: a release follows a workflow, an ordered list of environments).
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Applications
    {
        public int? IssueTracking_Provider_Id { get; set; }
        public string IssueTracking_CategoryIdList_Text { get; set; }
        public string IssueTracking_Filter_Configuration { get; set; }
    }

    public partial class Releases
    {
        public int Workflow_Id { get; set; }
        public string Release_Notes_Text { get; set; }
    }

    public partial class Releases_Extended
    {
        public string Final_Environment_Name { get; set; }
    }

    public partial class Builds
    {
        public string CreatedBy_User_Name { get; set; }
        public DateTime? CreatedOn_Date { get; set; }
    }

    /// <summary>A build with where it stands in its release's workflow: the environment of its last completed promotion
    /// (current), the one after it (next) and the workflow's last (final).</summary>
    public partial class Builds_Extended
    {
        public string Release_Notes_Text { get; set; }
        public string Workflow_Name { get; set; }
        public int? Current_Environment_Id { get; set; }
        public int? Next_Environment_Id { get; set; }
        public string Next_Environment_Name { get; set; }
        public int? Final_Environment_Id { get; set; }
        public string Current_PromotedBy_Name { get; set; }
        public DateTime? Current_Promoted_Date { get; set; }
        public string Current_Promotion_Comments_Text { get; set; }
        public DateTime? Current_ExecutionStart_Date { get; set; }
    }

    public partial class BuildPromotions_Extended
    {
        public int? Environment_Id { get; set; }
        public string PromotedBy_User_Name { get; set; }
        public DateTime? Promoted_Date { get; set; }
        public DateTime? ExecutionStart_Date { get; set; }
    }

    public partial class Environments_Extended
    {
        public bool Active_Indicator { get; set; } = true;
    }

    public partial class Workflows
    {
        public int Workflow_Id { get; set; }
        public string Workflow_Name { get; set; }
    }

    /// <summary>An environment of a workflow, in Step_Sequence order, with the one after it.</summary>
    public partial class WorkflowSteps_Extended
    {
        public int Workflow_Id { get; set; }
        public int Environment_Id { get; set; }
        public int Step_Sequence { get; set; }
        public int? Next_Environment_Id { get; set; }
    }

    /// <summary>Who must approve a promotion to the environment (for the application, or every one when null): a user
    /// (U), a group (G, RequiredInGroup_Count of its members) or an automatic check (A).</summary>
    public partial class BuildPromotionRequirements_Extended
    {
        public int Requirement_Id { get; set; }
        public int? Application_Id { get; set; }
        public int Environment_Id { get; set; }
        public string RequirementType_Code { get; set; }
        public string Principal_Name { get; set; }
        public int? RequiredInGroup_Count { get; set; }
    }

    public partial class BuildApprovalsReceived_Extended
    {
        public int Approval_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public int Environment_Id { get; set; }
        public int? Original_Requirement_Id { get; set; }
        public string User_Name { get; set; }
    }

    public partial class VariableValues
    {
        public string Variable_Name { get; set; }
        public string Value_Text { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>An execution of a build's deployment plan (older form: plans of action groups of actions).</summary>
    public partial class BuildExecutions_Extended
    {
        public string Release_Name { get; set; }
        public DateTime? Promoted_Date { get; set; }
        public string PromotedBy_Name { get; set; }
        public DateTime? ExecutionEnded_Date { get; set; }
        public int? Initial_BuildExecution_DeploymentPlan_Id { get; set; }
    }

    public partial class BuildExecution_DeploymentPlanActionGroups
    {
        public int Execution_Id { get; set; }
        public int BuildExecution_DeploymentPlan_Id { get; set; }
        public int Original_DeploymentPlanActionGroup_Sequence { get; set; }
        public string Original_DeploymentPlanActionGroup_Name { get; set; }
    }

    public partial class BuildExecution_ActionGroupActions
    {
        public int Execution_Id { get; set; }
        public int BuildExecution_ActionGroupAction_Id { get; set; }
        public int BuildExecution_DeploymentPlan_Id { get; set; }
        public int Original_DeploymentPlanActionGroup_Sequence { get; set; }
        public int Original_Action_Sequence { get; set; }
        public int Attempt_Sequence { get; set; }
        public DateTime? ExecutionStarted_Date { get; set; }
        public string ExecutionStatus_Name { get; set; }
        public string ExecutionAction_Description { get; set; }
        public int? Nested_BuildExecution_DeploymentPlan_Id { get; set; }
    }

    /// <summary>A log line of an action; its level is 0 debug, 10 information, 20 warning, 30 error.</summary>
    public partial class BuildExecution_ActionGroupActionLogEntries
    {
        public int Execution_Id { get; set; }
        public int BuildExecution_ActionGroupAction_Id { get; set; }
        public int LogEntry_Sequence { get; set; }
        public int LogEntry_Level { get; set; }
        public string LogEntry_Text { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Servers
    {
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
    }
}
