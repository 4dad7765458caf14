/*
 * Sends one statement, unchanged, through ExecuteQueryAsync on the connection from the base class,
 * logging the text at debug level first. The connection is disposed when the method returns.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>The operation of the legacy Execute Database Statement action.</summary>
    [DisplayName("Execute Database Statement")]
    [Description("Executes a statement against a database.")]
    [ScriptAlias("Execute-DatabaseStatement")]
    [DefaultProperty(nameof(Statement))]
    [Tag("databases")]
    public sealed class ExecuteStatementOperation : DatabaseOperationBase
    {
        /// <summary>
        /// This is the class's default property, so a script can give the statement without naming
        /// it.
        /// </summary>
        [ScriptAlias("Statement")]
        public string Statement { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            using var connection = this.GetDatabaseConnection(context);
            this.LogDebug("Statement: " + this.Statement);
            this.LogInformation("Running statement...");
            await connection.ExecuteQueryAsync(this.Statement);
            this.LogInformation("Statement complete.");
        }
    }
}
