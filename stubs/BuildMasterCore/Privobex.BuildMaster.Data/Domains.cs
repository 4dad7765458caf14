// Plain stand-in of the host's data layer: the domains (code tables) of the store.
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class YN
    {
        public static readonly YNIndicator Yes = YNIndicator.Yes, No = YNIndicator.No;
    }

    public static partial class ServerTypeCodes
    {
        public const string Server = "S", Group = "G";
    }

    public static partial class ReleaseStatus
    {
        public const string Active = "Active", Deployed = "Deployed", Cancelled = "Cancelled";
    }

    public static partial class BuildStatus
    {
        public const string Active = "Active", Deployed = "Deployed", Rejected = "Rejected";
        private static readonly string[] Names = { Active, Deployed, Rejected };
        /// <summary>The status's own name, or null when it is not one.</summary>
        public static string TryParseName(string name) => Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class DeployableInclusionTypes
    {
        public const string Included = "I", Referenced = "R", NotIncluded = "N";
        public static string GetName(string code) => code switch
        {
            Included => "Included",
            Referenced => "Referenced",
            NotIncluded => "NotIncluded",
            _ => null,
        };
    }

    public static partial class ReleaseNumberSchemes
    {
        public const string MajorMinor = "MajorMinor", MajorMinorRevision = "MajorMinorRevision", DateBased = "DateBased";
        public static void Validate(string name)
        {
            if (!new[] { MajorMinor, MajorMinorRevision, DateBased }.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid release number scheme: " + name);
        }
    }

    public static partial class VariableSupportCodes
    {
        public const string New = "N", Legacy = "L", All = "A";
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class PromotionStatus
    {
        public const string Completed = "Completed";
    }
}
