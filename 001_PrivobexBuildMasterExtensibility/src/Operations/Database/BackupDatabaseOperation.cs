/*
 * Backs up a named database to a file. It gets a connection through the base class, checks that
 * the connection implements IBackupRestore, and passes the database name, the resolved file path
 * and the cancellation token to BackupDatabaseAsync. The using declaration disposes the connection
 * after the awaited backup ends.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>The operation of the legacy Backup Database action.</summary>
    [DisplayName("Backup Database")]
    [Description("Uses a Database Connection to backup a database to a file on disk.")]
    [ScriptAlias("Backup-Database")]
    [Tag("databases")]
    public sealed class BackupDatabaseOperation : DatabaseOperationBase
    {
        [ScriptAlias("Database")]
        [DisplayName("Database name")]
        public string DatabaseName { get; set; }
        [ScriptAlias("BackupPath")]
        [DisplayName("Backup file")]
        public string BackupPath { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            using var connection = this.GetDatabaseConnection(context);
            // A connection type without backup support ends the operation by logging an error and
            // returning, not by throwing. The message names the type through its DisplayName
            // attribute.
            if (connection is not IBackupRestore backup)
            {
                this.LogError(connection.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName + " does not support performing backups.");
                return;
            }

            // BackupPath is resolved against the execution context, so the path logged below is
            // exactly the one the backup receives.
            var path = context.ResolvePath(this.BackupPath);
            this.LogDebug("Full file path: " + path);
            this.LogDebug("Backing up database...");
            await backup.BackupDatabaseAsync(this.DatabaseName, path, context.CancellationToken);
            this.LogInformation("Backup complete.");
        }
    }
}
