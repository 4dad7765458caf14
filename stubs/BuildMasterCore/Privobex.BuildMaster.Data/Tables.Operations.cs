// Plain stand-in of the host's data layer: the columns and tables that operations read.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Applications
    {
        /// <summary>Whether builds without a release are allowed: Unused (not allowed, the default) or Optional.</summary>
        public string ReleaseUsage_Name { get; set; }
    }

    public partial class Releases
    {
        public string Pipeline_Name { get; set; }
    }

    public partial class Releases_Slim : Releases
    {
    }

    public partial class Builds_Extended
    {
        public string Application_Name { get; set; }
        public string Release_Name { get; set; }
        /// <summary>The build's own pipeline, else its release's.</summary>
        public string Pipeline_Name { get; set; }
    }

    public partial class BuildPromotions_Extended
    {
        public int BuildPromotion_Id { get; set; }
    }

    public partial class Executions_Extended
    {
        public string ExecutionStatus_Code { get; set; }
        /// <summary>Set by Set-Execution-Priority; null is lower than any priority.</summary>
        public int? Priority { get; set; }
    }

    public partial class PipelineStageDeploymentExecutions_Extended
    {
        public string Application_Name { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public string ExecutionStatus_Code { get; set; }
    }

    public partial class Packages_Extended
    {
        public int Package_Id { get; set; }
    }

    /// <summary>A version of a package that a package source offers.</summary>
    public partial class PackageVersions
    {
        public string PackageSource_Name { get; set; }
        public string Package_Name { get; set; }
        public string Version_Text { get; set; }
    }

    public partial class ImportedDeployables
    {
        public int Application_Id { get; set; }
        public int Deployable_Id { get; set; }
        public int ImportedFrom_Application_Id { get; set; }
    }

    public partial class Plans_Extended
    {
        public int? Application_Id { get; set; }
        public string Plan_Name { get; set; }
        public string PlanType_Code { get; set; }
    }
}
