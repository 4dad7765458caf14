// Plain stand-in of the host's data layer: the reports attached to an execution (rows of BuildOutputs), and the
// promotions of a release's builds.
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static void BuildOutputs_AddOutput(int? executionId, string outputName, byte[] outputBytes, string outputTypeCode) =>
            Insert("BuildOutputs", "BuildOutput_Id", new { Execution_Id = executionId, Output_Name = outputName, Output_Bytes = outputBytes, OutputType_Code = outputTypeCode });

        /// <summary>The promotions of the builds of a release, with their build numbers.</summary>
        public static BuildPromotions_Extended[] Builds_GetPromotions(int? applicationId, string releaseNumber) =>
            Builds_GetBuilds(applicationId, releaseNumber).SelectMany(b => Builds_GetPromotions(b.Build_Id).Select(p => { p.Build_Number = b.Build_Number; return p; })).ToArray();
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    public partial class BuildPromotions_Extended
    {
        public string Build_Number { get; set; }
    }

    public partial class Providers
    {
        /// <summary>The server the provider works on, when it has its own.</summary>
        public int? ExecuteOn_Server_Id { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>What a report's bytes are: one HTML page, or a zip of pages whose first entry is the default page.</summary>
    public static partial class BuildReportOutputTypes
    {
        public const string Html = "H", ZippedHtml = "Z";
    }
}
