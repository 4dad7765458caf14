// Plain stand-in of the host's data layer: rows of resources and of the builds of CI projects.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class SecureResources
    {
        public int SecureResource_Id { get; set; }
        public string SecureResource_Name { get; set; }
        public string SecureResource_Description { get; set; }
        public int? Application_Id { get; set; }
        public string ResourceType_Code { get; set; }
        /// <summary>The resource as persisted object XML.</summary>
        public string Resource_Configuration { get; set; }
        public string Credential_Name { get; set; }
    }

    public partial class CIServerBuilds_Extended
    {
        public int SecureResource_Id { get; set; }
        public string CIBuild_Id { get; set; }
        public string CIBuild_Number { get; set; }
        public string CIBuild_Url { get; set; }
        public DateTime CIBuild_Date { get; set; }
        public string Scope_Text { get; set; }
        public string Status_Text { get; set; }
        public int? LastImported_Build_Id { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.TableTypes
{
    /// <summary>A build of a CI project, as handed to CIServerBuilds_EnsureBuilds.</summary>
    public partial class CIServerBuildEntry
    {
        public string CIBuild_Id { get; set; }
        public string CIBuild_Number { get; set; }
        public string CIBuild_Url { get; set; }
        public DateTime CIBuild_Date { get; set; }
        public string Scope_Text { get; set; }
        public string Status_Text { get; set; }
        public int? LastImported_Build_Id { get; set; }
    }
}
