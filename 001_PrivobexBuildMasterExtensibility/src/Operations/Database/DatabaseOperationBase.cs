/*
 * Shared base for the database operations. It stores the connection name, finds the matching
 * record among all stored connections, and deserializes the record's persisted configuration into
 * a DatabaseConnection. It also routes that connection's log messages into the operation's own
 * log. Subclasses call GetDatabaseConnection at the start of ExecuteAsync and dispose the returned
 * object themselves.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>
    /// An operation on a database connection of the server, found by name as the legacy database actions find it (the
    /// application's before a global one); the connection logs to the operation.
    /// </summary>
    public abstract class DatabaseOperationBase : ExecuteOperation
    {
        [ScriptAlias("Connection")]
        [DisplayName("Database connection")]
        [SuggestableValue(typeof(DatabaseConnectionNameSuggestionProvider))]
        public string DatabaseConnectionName { get; set; }

        /// <summary>
        /// Names match case-insensitively. A record with a null Application_Id applies everywhere;
        /// one with an id applies only to that application. OrderBy on a bool puts false first, so
        /// an application's own connection wins over a global one with the same name. If neither
        /// exists, an ExecutionFailureException is thrown.
        /// </summary>
        protected DatabaseConnection GetDatabaseConnection(IOperationExecutionContext context)
        {
            var connection = DB.DatabaseConnections_GetConnections(null, null)
                .Where(c => string.Equals(c.DatabaseConnection_Name, this.DatabaseConnectionName, StringComparison.OrdinalIgnoreCase))
                .Where(c => c.Application_Id == null || c.Application_Id == ((IGenericBuildMasterContext)context).ApplicationId)
                .OrderBy(c => c.Application_Id == null)
                .FirstOrDefault()
                ?? throw new ExecutionFailureException($"There is no database connection named \"{this.DatabaseConnectionName}\".");
            var provider = (DatabaseConnection)Persistence.DeserializeFromPersistedObjectXml(connection.DatabaseConnection_Configuration);
            // Each call deserializes a new provider, so this handler is attached exactly once to
            // each returned object.
            provider.MessageLogged += (s, e) => ((ILogSink)this).Log(e);
            return provider;
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription(this.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName, " using ", new Hilite(config[nameof(DatabaseConnectionName)])));
    }
}
