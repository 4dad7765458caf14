// Plain stand-in of the host's data layer: the domains that notifiers use.
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>Names of the end states of an older execution (ExecutionStatus_Name).</summary>
    public static partial class ExecutionStatus
    {
        public const string Canceled = "Canceled", Succeeded = "Succeeded", Failed = "Failed";

        /// <summary>The display name of a status code (N, W, E); a name stays as it is.</summary>
        public static string GetName(string status) => status switch
        {
            Normal => "Normal",
            Warning => "Warning",
            Error => "Error",
            _ => status,
        };
    }
}
