// Plain stand-in of the host's settings (Privobex.BuildMaster.Configuration): the ones notifiers read, from the store's
// Configuration rows System.BaseUrl and Smtp.FromAddress (as BuildMasterConfig reads them); the host program sets the mail
// pickup folder (--mail).
namespace Privobex.BuildMaster.Configuration
{
    public static partial class CoreExConfig
    {
        public static string BuildMaster_BaseUrl => BuildMasterConfig.System.BaseUrl ?? "http://localhost:8622";
        public static string EmailFromAddress => BuildMasterConfig.Smtp.FromAddress ?? "buildmaster@localhost";
        /// <summary>The user directory of the server: the built-in one (users and groups of the store).</summary>
        public static int UserDirectoryId { get; set; } = 1;
        public static string ArtifactsBasePath => CoreConfig.ArtifactsBasePath;
    }
}
