// Plain stand-in of the host's SDK (Privobex.BuildMaster.Extensibility.Providers.Database): the older, synchronous database
// provider that a database updater program runs. Here it is a kind of database connection, so one class serves both.
using Privobex.BuildMaster.Extensibility.DatabaseConnections;

namespace Privobex.BuildMaster.Extensibility.Providers.Database
{
    public abstract partial class DatabaseProviderBase : DatabaseConnection
    {
        /// <summary>Opens the connection that later calls use, until CloseConnection.</summary>
        public abstract void OpenConnection();
        public abstract void CloseConnection();
        public abstract void ExecuteQuery(string query);
    }

    public partial interface IChangeScriptProvider
    {
        bool IsDatabaseInitialized();
        void InitializeDatabase();
        /// <summary>The highest release number of the change scripts run successfully.</summary>
        long GetSchemaVersion();
        ChangeScriptHistory[] GetChangeHistory();
        ExecutionResult ExecuteChangeScript(long numericReleaseNumber, int scriptId, string scriptName, string scriptText);
    }

    public sealed partial class ChangeScriptHistory
    {
        public int ScriptId { get; set; }
        public string Name { get; set; }
        public DateTime ExecutionDate { get; set; }
        public bool SuccessfullyExecuted { get; set; }
    }

    public sealed partial class ExecutionResult
    {
        public enum Results { Success, Failed }

        public ExecutionResult(Results result, string log)
        {
            this.Result = result;
            this.Log = log;
        }
        public Results Result { get; }
        public string Log { get; }
    }
}
