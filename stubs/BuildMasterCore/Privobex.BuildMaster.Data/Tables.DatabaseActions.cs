// Plain stand-in of the host's data layer: the columns the legacy database and configuration actions read.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class DatabaseConnections
    {
        /// <summary>The connection as persisted-object XML.</summary>
        public string DatabaseConnection_Configuration { get; set; }
        public int? Environment_Id { get; set; }
    }

    public partial class DatabaseChangeScripts_Extended
    {
        public string Script_Text { get; set; }
        public int? Deployable_Id { get; set; }
        public Guid Script_Guid { get; set; }
        public long Numeric_Release_Number => DB.NumericReleaseNumber(this.Release_Number);
    }

    public partial class ConfigurationFiles_Extended
    {
        public string Deployable_Name { get; set; }
    }

    public partial class ConfigurationFileInstances_Extended
    {
        public int? Environment_Id { get; set; }
        public string FilePath_Text { get; set; }
        public int Application_Id { get; set; }
        public bool ConfigurationFile_Active_Indicator { get; set; }
    }
}
