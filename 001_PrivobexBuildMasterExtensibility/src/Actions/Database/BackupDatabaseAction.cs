/*
 * Defines a deployment action that backs up a named database to a file through the action's
 * database connection provider. The persisted name and path describe the step in the UI. At run
 * time the provider is checked for backup support, then the path is resolved against the context's
 * source directory and the backup is awaited.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Backup Database")]
    [Description("Uses a Database Connection to backup a database to a file on disk.")]
    [CustomEditor(typeof(BackupDatabaseActionEditor))]
    [Tag("databases")]
    public sealed class BackupDatabaseAction : DatabaseBaseAction
    {
        [Persistent]
        public string DbName { get; set; }
        [Persistent]
        public string BackupPath { get; set; }

        public override ExtendedRichDescription GetActionDescription() =>
            new ExtendedRichDescription(
                new RichDescription("Backup ", new Hilite(this.DbName), " Database"),
                new RichDescription("to ", new DirectoryHilite(this.OverriddenSourceDirectory, this.BackupPath), " using ", new Hilite(this.GetProviderNameSafe()))
            );
        /// <summary>
        /// Continues only when the provider implements IBackupRestore. Otherwise it logs an error
        /// and returns without throwing, so the failure appears in the log rather than as an
        /// exception.
        /// </summary>
        protected override void ExecuteProviderBasedAction()
        {
            var dbProv = this.Provider as IBackupRestore;
            if (dbProv == null)
            {
                this.LogError(this.Provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName + " does not support performing backups.");
                return;
            }

            var backupAbsolutePath = PathEx.Combine(this.Context.SourceDirectory, this.BackupPath);
            this.LogDebug("Full file path: " + backupAbsolutePath);
            this.LogDebug("Backing up database...");
            // The async backup runs on a thread-pool thread and this method blocks until it
            // finishes. GetAwaiter().GetResult() rethrows a failure as its own exception rather
            // than wrapped.
            Task.Run(() => dbProv.BackupDatabaseAsync(this.DbName, backupAbsolutePath, CancellationToken.None)).GetAwaiter().GetResult();
            this.LogInformation("Backup complete.");
        }
    }
}
