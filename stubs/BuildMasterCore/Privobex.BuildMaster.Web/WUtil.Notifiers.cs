// Plain stand-in of the host's web helpers (Privobex.BuildMaster.Web): dates and who acted, as the pages show them.
namespace Privobex.BuildMaster.Web
{
    public static partial class WUtil
    {
        /// <summary>The date as the pages show it; null for none.</summary>
        public static string FormatUtcDateTime(DateTime? value, DateTimeFormat format) => value == null ? null : FormatUtcDateTime(value.Value);

        public static string FormatFriendlyUserActionTime(string userName, DateTime value, DateTimeFormat format) => $"{FormatUtcDateTime(value)} by {userName}";
    }
}
