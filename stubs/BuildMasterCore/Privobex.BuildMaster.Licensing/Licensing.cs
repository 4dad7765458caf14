// Plain stand-in of the host's licensing (Privobex.BuildMaster.Licensing): what the installed license allows, from the
// store's Configuration rows (Licensing.MaxApplications; none: no limit). It makes no license.
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Licensing
{
    public sealed partial class LicensingInformation
    {
        public static LicensingInformation Instance => new();

        public int? MaxApplications => int.TryParse((string)DB.Table("Configuration").FirstOrDefault(r => (string)r["Key_Name"] == "Licensing.MaxApplications")?["Value_Text"], out int max) ? max : null;
    }
}
