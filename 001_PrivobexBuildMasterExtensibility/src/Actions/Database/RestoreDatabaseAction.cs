/*
 * Restores a named database from a backup file through the configured provider, which must
 * implement IBackupRestore. The backup path is resolved against the action's source directory, and
 * the call blocks until the restore finishes.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Restore Database")]
    [Description("Uses a Database Connection to restore a database from a file on disk.")]
    [CustomEditor(typeof(RestoreDatabaseActionEditor))]
    [Tag("databases")]
    public sealed class RestoreDatabaseAction : DatabaseBaseAction
    {
        [Persistent]
        public string DbName { get; set; }
        [Persistent]
        public string BackupPath { get; set; }

        /// <summary>
        /// The summary shows the overridden source directory together with BackupPath, while
        /// execution resolves the path against Context.SourceDirectory.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Restore ",
                    new Hilite(this.DbName),
                    " Database"
                ),
                new RichDescription(
                    "from ",
                    new DirectoryHilite(this.OverriddenSourceDirectory, this.BackupPath),
                    " using ",
                    new Hilite(this.GetProviderNameSafe())
                )
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            // A relative BackupPath is combined under the source directory, so "db.bak" with
            // source "/work" becomes "/work/db.bak".
            string fullPath = PathEx.Combine(this.Context.SourceDirectory, this.BackupPath);

            this.LogDebug("Backup file path: " + fullPath);
            this.LogInformation("Restoring database...");

            // A provider that does not implement IBackupRestore makes this cast throw
            // InvalidCastException before anything is restored.
            var dbProv = (IBackupRestore)this.Provider;
            // Blocks on the async restore. A failure is rethrown here, and "Restore complete." is
            // not logged.
            Task.Run(() => dbProv.RestoreDatabaseAsync(this.DbName, fullPath)).GetAwaiter().GetResult();
            this.LogInformation("Restore complete.");
        }
    }
}
