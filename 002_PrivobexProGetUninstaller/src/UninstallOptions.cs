/*
 * Settings for one uninstall run. Two flags choose what is removed beyond the install folder. The
 * three locations default from the application's configuration file, and are null where it lacks
 * them.
 */
using System.Configuration;

namespace Privobex.ProGet.Uninstaller
{
    public sealed class UninstallOptions
    {
        public bool DeletePackages { get; set; }
        public bool DeleteDatabase { get; set; }

        // Where ProGet is installed: from the uninstaller's App.config unless set.
        public string InstallFolder { get; set; } = ConfigurationManager.AppSettings["InstallFolder"];
        public string PackagesFolder { get; set; } = ConfigurationManager.AppSettings["PackagesFolder"];
        public string ConnectionString { get; set; } = ConfigurationManager.ConnectionStrings["ProGet"]?.ConnectionString;
    }
}
