// Plain stand-in of the host's licensing (Privobex.BuildMaster.Licensing): it holds no license and reads none, so no
// application is allowed (MaxApplications is 0) and every new application is refused. It makes no license.
namespace Privobex.BuildMaster.Licensing
{
    public sealed partial class LicensingInformation
    {
        public static LicensingInformation Instance => new();

        public int? MaxApplications => 0;
    }
}
