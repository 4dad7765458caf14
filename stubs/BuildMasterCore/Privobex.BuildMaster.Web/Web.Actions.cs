// Plain stand-in of the host's web helpers (Privobex.BuildMaster.Web): dates as pages show them, slim templates, and the
// server's mail client (it drops each message as an .eml file in the pickup folder of BuildMasterConfig.Smtp).
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Privobex.BuildMaster.Web
{
    public enum DateTimeFormat { Default, ReleasesPage }

    public static partial class WUtil
    {
        /// <summary>The date only, as the releases page writes it.</summary>
        public static string FormatUtcDateTime(DateTime value, DateTimeFormat format) =>
            (value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>"user on date".</summary>
        public static string FormatFriendlyUserActionTime(string userName, DateTime value) => userName + " on " + FormatUtcDateTime(value);
    }

    public static partial class TemplatingSlim
    {
        /// <summary>The template's text with each <c>{{Name}}</c> replaced by the value of that name (unknown names stay).</summary>
        public static string Apply(Stream template, Dictionary<string, string> values)
        {
            using var reader = new StreamReader(template);
            return Regex.Replace(reader.ReadToEnd(), @"\{\{(\w+)\}\}", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }
    }

    /// <summary>The server's SMTP client: messages go to the pickup folder of the SMTP settings.</summary>
    public sealed partial class BuildMasterSmtpClient : SmtpClient
    {
        public BuildMasterSmtpClient()
        {
            var folder = BuildMasterConfig.Smtp.PickupDirectory ?? throw new InvalidOperationException("No mail pickup folder is set.");
            Directory.CreateDirectory(folder);
            this.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            this.PickupDirectoryLocation = Path.GetFullPath(folder);
        }
    }
}

namespace Privobex.BuildMaster
{
    public static partial class BuildMasterConfig
    {
        private static string GetText(string key) => (string)Row(key)?["Value_Text"];

        public static partial class Web
        {
            public static int UserDirectoryId => int.TryParse(GetText("Web.UserDirectoryId"), out int id) ? id : 0;
        }

        public static partial class System
        {
            public static string BaseUrl => GetText("System.BaseUrl");
        }

        public static partial class Smtp
        {
            public static string FromAddress => GetText("Smtp.FromAddress");
            /// <summary>Where sent messages land (the host program's --mail).</summary>
            public static string PickupDirectory { get; set; }
        }
    }
}
