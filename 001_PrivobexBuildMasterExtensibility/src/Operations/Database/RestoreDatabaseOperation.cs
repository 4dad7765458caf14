/*
 * Restores a named database from a backup file. It resolves the file path against the context and
 * calls RestoreDatabaseAsync through IBackupRestore on the connection from the base class.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>The operation of the legacy Restore Database action.</summary>
    [DisplayName("Restore Database")]
    [Description("Uses a Database Connection to restore a database from a file on disk.")]
    [ScriptAlias("Restore-Database")]
    [Tag("databases")]
    public sealed class RestoreDatabaseOperation : DatabaseOperationBase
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
            var path = context.ResolvePath(this.BackupPath);
            this.LogDebug("Backup file path: " + path);
            this.LogInformation("Restoring database...");
            // The direct cast throws InvalidCastException when the connection does not implement
            // IBackupRestore. The call is given no cancellation token.
            await ((IBackupRestore)connection).RestoreDatabaseAsync(this.DatabaseName, path);
            this.LogInformation("Restore complete.");
        }
    }
}
