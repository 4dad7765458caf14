/*
 * Runs one statement, held in the persisted Statement property, against the configured database
 * provider and blocks until it completes. GetActionDescription summarises it with the provider
 * name and the start of the statement.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Execute Database Statement")]
    [Description("Executes a statement against a database.")]
    [CustomEditor(typeof(ExecuteStatementActionEditor))]
    [Tag("databases")]
    public sealed class ExecuteStatementAction : DatabaseBaseAction
    {
        [Persistent]
        public string Statement { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            // Statements over 40 characters are cut to 37 plus "...", so the shown text is at most
            // 40 characters. A 50-character statement shows its first 37.
            string name = this.Statement.Length > 40 ? this.Statement.Substring(0, 37) + "..." : this.Statement;
            return new ExtendedRichDescription(
                new RichDescription(
                    "Execute Database Statement Against ",
                    this.GetProviderNameSafe()
                ),
                new RichDescription(
                    "starting with ",
                    new Hilite(name)
                )
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            this.LogDebug("Statement: " + this.Statement);

            this.LogInformation("Running statement...");
            // Waits for the async query on a thread-pool task. An exception from the provider is
            // rethrown here and ends the action before "Statement complete." is logged.
            Task.Run(() => this.Provider.ExecuteQueryAsync(this.Statement)).GetAwaiter().GetResult();
            this.LogInformation("Statement complete.");
        }
    }
}
