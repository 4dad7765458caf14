// Plain stand-in of the host's web helpers (Privobex.BuildMaster.Web): dates as the pages show them.
using System.Globalization;

namespace Privobex.BuildMaster.Web
{
    public static partial class WUtil
    {
        /// <summary>A date and time as yyyy-MM-dd HH:mm, a UTC one in this machine's time zone.</summary>
        public static string FormatUtcDateTime(DateTime value) =>
            (value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
