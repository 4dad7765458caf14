// Plain stand-in of the host's data layer: the domains that operations use.
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>Execution status codes (ExecutionStatus_Code).</summary>
    public static partial class ExecutionStatus
    {
        public const string Normal = "N", Warning = "W", Error = "E";
    }

    /// <summary>Type codes of variable values.</summary>
    public static partial class VariableValueType
    {
        public const string Scalar = "S", Vector = "V", Map = "M";
    }

    public static partial class PackageTypes
    {
        /// <summary>The type of the packages of a source: the source's format.</summary>
        public static string FromPackageSource(Privobex.Extensions.PackageSources.PackageSource source) => source.SourceId.Format.ToString();
    }

    public static partial class PromotionStatus
    {
        public const string Pending = "Pending";
    }
}
