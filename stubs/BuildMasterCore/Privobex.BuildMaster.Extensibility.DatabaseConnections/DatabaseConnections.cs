// Plain stand-in of the host's SDK (Privobex.BuildMaster.Extensibility.DatabaseConnections): a database connection (a row
// of DatabaseConnections holds its persisted-object XML), its backup/restore and change-script abilities. Not the real server.
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.DatabaseConnections
{
    /// <summary>A connection to a database; it logs through MessageLogged.</summary>
    public abstract partial class DatabaseConnection : Privobex.Extensibility.DatabaseConnections.DatabaseConnection, ILogSink, IDisposable
    {
        [Persistent]
        public string ConnectionString { get; set; }

        public event EventHandler<IMessage> MessageLogged;
        public void Log(IMessage message) => this.MessageLogged?.Invoke(this, message);

        public abstract Task ExecuteQueryAsync(string query);

        public virtual void Dispose()
        {
        }
    }

    public partial interface IBackupRestore
    {
        Task BackupDatabaseAsync(string databaseName, string destinationPath, CancellationToken cancellationToken);
        Task RestoreDatabaseAsync(string databaseName, string sourcePath);
    }

    public partial interface IChangeScriptExecuter
    {
        Task<ChangeScriptState> GetStateAsync(CancellationToken cancellationToken);
        Task InitializeDatabaseAsync(CancellationToken cancellationToken);
        /// <summary>Runs the script and records it in the database, as succeeded or failed (a failure is logged).</summary>
        Task ExecuteChangeScriptAsync(ChangeScriptId scriptId, string scriptName, string scriptText, CancellationToken cancellationToken);
    }

    public sealed partial class ChangeScriptId
    {
        public ChangeScriptId(int scriptId, long numericReleaseNumber, Guid guid)
        {
            this.ScriptId = scriptId;
            this.NumericReleaseNumber = numericReleaseNumber;
            this.Guid = guid;
        }
        public int ScriptId { get; }
        public long NumericReleaseNumber { get; }
        public Guid Guid { get; }
    }

    /// <summary>Whether the database records change scripts, and the ones it has recorded.</summary>
    public sealed partial class ChangeScriptState
    {
        public ChangeScriptState(bool isInitialized, IList<ChangeScriptExecutionRecord> scripts)
        {
            this.IsInitialized = isInitialized;
            this.Scripts = scripts;
        }
        public bool IsInitialized { get; }
        public IList<ChangeScriptExecutionRecord> Scripts { get; }
    }

    public sealed partial class ChangeScriptExecutionRecord
    {
        public ChangeScriptId Id { get; set; }
        public string Name { get; set; }
        public DateTime ExecutionDate { get; set; }
        public bool SuccessfullyExecuted { get; set; }
    }
}
