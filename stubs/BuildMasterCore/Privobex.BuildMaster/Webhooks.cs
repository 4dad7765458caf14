// Plain stand-in of the host server's settings (Privobex.BuildMaster): the one webhooks read.
namespace Privobex.BuildMaster
{
    public static partial class BuildMasterConfig
    {
        public static partial class Service
        {
            public static bool HighAvailabilityMode => Get("Service.HighAvailabilityMode");
        }
    }
}
