using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    /// <summary>
    /// Base of the actions that work on a database through a Database Connection, found by its name
    /// (the application's own before a global one). The connection is made where the action's
    /// remote command runs, and disposed when it ends.
    /// </summary>
    public abstract class DatabaseBaseAction : RemoteActionBase
    {
        [Persistent]
        public string ProviderName { get; set; }
        /// <summary>
        /// The legacy database provider of older plans; the plan importer looks its name up.
        /// </summary>
        [Persistent]
        public int ProviderId { get; set; }

        public DatabaseConnection Provider { get; set; }

        protected override void Execute()
        {
            this.Provider = this.GetDatabaseConnection();
            this.ExecuteRemoteCommand(null);
        }

        protected internal override string ProcessRemoteCommand(string name, string[] args)
        {
            using (this.Provider)
            {
                this.Provider.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
                this.ExecuteProviderBasedAction();
            }

            return null;
        }

        protected virtual void ExecuteProviderBasedAction()
        {
        }

        protected DatabaseConnection GetDatabaseConnection()
        {
            var connection = DB.DatabaseConnections_GetConnections(null, null)
                .Where(c => string.Equals(c.DatabaseConnection_Name, this.ProviderName, StringComparison.OrdinalIgnoreCase))
                .Where(c => c.Application_Id == null || c.Application_Id == this.Context.ApplicationId)
                .OrderBy(c => c.Application_Id == null)
                .FirstOrDefault();
            if (connection == null)
                throw new InvalidOperationException($"There is no database connection named \"{this.ProviderName}\".");

            return (DatabaseConnection)Persistence.DeserializeFromPersistedObjectXml(connection.DatabaseConnection_Configuration);
        }

        protected string GetProviderNameSafe() => string.IsNullOrEmpty(this.ProviderName) ? "(unknown)" : this.ProviderName;
    }
}
