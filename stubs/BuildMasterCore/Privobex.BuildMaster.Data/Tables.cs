// Plain stand-in of the host's data layer: row classes of the store's tables, with the columns the code reads.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class ApplicationGroups
    {
        public int ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Parent_ApplicationGroup_Id { get; set; }
    }

    public partial class Applications
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Application_Description { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public bool Active_Indicator { get; set; }
        public string ReleaseNumber_Scheme_Name { get; set; }
    }

    public partial class Applications_Extended : Applications
    {
        public string ApplicationGroup_Name { get; set; }
    }

    public partial class Releases
    {
        public int Release_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public long Release_Sequence { get; set; }
        public string ReleaseStatus_Name { get; set; }
    }

    public partial class Releases_Extended : Releases_Slim
    {
        public string Latest_Build_Number { get; set; }
        public string Furthest_Build_Number { get; set; }
    }

    public partial class ReleaseConfigurationFiles
    {
        public int Release_Id { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
    }

    public partial class Deployables
    {
        public int Deployable_Id { get; set; }
        public int Application_Id { get; set; }
        public string Deployable_Name { get; set; }
    }

    public partial class ReleaseDeployables_Extended
    {
        public int Application_Id { get; set; }
        public int Release_Id { get; set; }
        public string Release_Number { get; set; }
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string InclusionType_Code { get; set; }
        public int? Referenced_Application_Id { get; set; }
        public string Referenced_Application_Name { get; set; }
        public int? Referenced_Release_Id { get; set; }
        public string Referenced_Release_Number { get; set; }
        public string Referenced_Release_Name { get; set; }
    }

    public partial class Builds
    {
        public int Build_Id { get; set; }
        public int Application_Id { get; set; }
        public int Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public int Build_Sequence { get; set; }
        public string BuildStatus_Name { get; set; }
    }

    public partial class Builds_Extended : Builds
    {
        public long? Release_Sequence { get; set; }
        public string Furthest_PipelineStage_Name { get; set; }
    }

    public partial class BuildPromotions_Extended
    {
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public string PromotionStatus_Name { get; set; }
        public string Comments_Text { get; set; }
    }

    public partial class Executions_Extended
    {
        public int Execution_Id { get; set; }
        public int? Build_Id { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public string ExecutionStatus_Name { get; set; }
        public bool WarningLogEntry_Indicator { get; set; }
        public string CreatedBy_User_Name { get; set; }
    }

    public partial class PipelineStageTargetExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int Build_Id { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public int? PipelineStageDeploymentExecution_Id { get; set; }
    }

    public partial class PipelineStageDeploymentExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
    }

    public partial class Environments_Extended
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
    }

    public partial class Servers_Extended
    {
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string ServerType_Code { get; set; }
        public bool Active_Indicator { get; set; }
        /// <summary>For a member of a server group: the group's id.</summary>
        public int? Group_Server_Id { get; set; }
    }

    public partial class Artifacts_Extended
    {
        public int Build_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public string Artifact_Name { get; set; }
    }

    public partial class ConfigurationFiles_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string ConfigurationFile_Name { get; set; }
        public string FilePath_Text { get; set; }
        public int? LatestVersion_Version_Number { get; set; }
        public string VariableReplacement_Code { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }

    public partial class ConfigurationFileInstances_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        public bool Active_Indicator { get; set; } = true;
    }

    /// <summary>The text of one instance of a configuration file in one version.</summary>
    public partial class ConfigurationFileVersions
    {
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
        public string Instance_Name { get; set; }
        public string File_Text { get; set; }
    }

    public partial class Credentials_Extended
    {
        public int Credential_Id { get; set; }
        public string Credential_Name { get; set; }
        public string LegacyResourceCredentialType_Name { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public bool? AllowFunctionAccess_Indicator { get; set; }
        /// <summary>The credential's property values by name.</summary>
        public Dictionary<string, string> Configuration { get; set; }
    }

    public partial class Packages_Extended
    {
        public int Build_Id { get; set; }
        public string Package_Name { get; set; }
        public string Version_Text { get; set; }
        public string PackageSource_Name { get; set; }
        public bool? Active_Indicator { get; set; }
        public byte[] InitialMetadata_SHA1_Bytes { get; set; }
        /// <summary>The package's metadata (upack.json) as stored with the build.</summary>
        public string Metadata_Json { get; set; }
    }

    public partial class Variables_Extended
    {
        public int? Build_Id { get; set; }
        public string Variable_Name { get; set; }
        public string Variable_Value { get; set; }
    }
}
