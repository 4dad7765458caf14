// Plain stand-in of the host's data layer: rows of the older features that the legacy feature detection looks for
// (tables ApplicationDeploymentPlans, BuildSchedules, ExtensionConfigurations, VariableDeclarations, Scripts).
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A link of a legacy deployment plan to an application.</summary>
    public partial class ApplicationDeploymentPlans
    {
        public int DeploymentPlan_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
    }

    /// <summary>A build schedule of the older build triggers (Schedule_Type: Domains.BuildScheduleTypes).</summary>
    public partial class BuildSchedules_Extended
    {
        public int Schedule_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Schedule_Name { get; set; }
        public string Schedule_Type { get; set; }
    }

    /// <summary>A configuration profile of an older extension.</summary>
    public partial class ExtensionConfigurations
    {
        public int ExtensionConfiguration_Id { get; set; }
        public string QualifiedType_Name { get; set; }
        public string Profile_Name { get; set; }
    }

    /// <summary>A declared variable (a template's prompt or a scope's declaration).</summary>
    public partial class VariableDeclarations
    {
        public int VariableDeclaration_Id { get; set; }
        public string Variable_Name { get; set; }
        public string Scope_Code { get; set; }
    }

    public partial class VariableDefinitions
    {
        public int VariableDefinition_Id { get; set; }
        public string Application_Name { get; set; }
    }

    /// <summary>A script of the older script library.</summary>
    public partial class Scripts
    {
        public int Script_Id { get; set; }
        public string Script_Name { get; set; }
        public string ScriptType_Code { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }

    public partial class Servers_Extended
    {
        /// <summary>The server's agent: persisted object XML.</summary>
        public string Agent_Configuration { get; set; }
    }

    public partial class Pipelines
    {
        /// <summary>The build importer template of an older pipeline (persisted object XML), if it has one.</summary>
        public string BuildImporterTemplate_Configuration { get; set; }
    }

    public partial class ChangeControls_Extended
    {
        public string Application_Name { get; set; }
        public string Release_Name { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class BuildScheduleTypes
    {
        public const string ScmTriggered = "S", Recurring = "R", UrlTriggered = "U";
    }

    public static partial class ServerTypeCodes
    {
        public static string GetName(string code) => code switch
        {
            Server => "Server",
            Group => "Group",
            _ => null,
        };
    }

    public static partial class VariableScope
    {
        public const string Global = System, ApplicationGroup = "Y", Deployable = "D";
    }
}
