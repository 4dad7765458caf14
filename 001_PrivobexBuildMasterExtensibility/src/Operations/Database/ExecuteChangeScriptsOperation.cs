/*
 * Runs stored change scripts against a connection that implements IChangeScriptExecuter. It reads
 * the database's state first and initializes the database if allowed. It then keeps the
 * application's scripts whose ids the state does not list and whose numeric release is at or below
 * the current one. These run one at a time in release-then-name order. The state is read only
 * once, before any script runs.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>
    /// The operation of the legacy Execute Database Change Scripts action: runs the application's change scripts up to the
    /// current release that the database has not run yet (those of other deployables left out), by release, then name.
    /// </summary>
    [DisplayName("Execute Database Change Scripts")]
    [Description("Executes change scripts associated with the current release and any change scripts from prior releases that have not been run against the database to date.")]
    [ScriptAlias("Execute-DatabaseChangeScripts")]
    [Tag("databases")]
    public sealed class ExecuteChangeScriptsOperation : DatabaseOperationBase
    {
        /// <summary>
        /// When true, an uninitialized database is initialized before any script runs. When false,
        /// an uninitialized database stops the operation with a logged error.
        /// </summary>
        [ScriptAlias("InitializeIfNeeded")]
        [DisplayName("Initialize the database if needed")]
        public bool InitializeDatabase { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var bm = (IGenericBuildMasterContext)context;
            using var connection = this.GetDatabaseConnection(context);
            if (connection is not IChangeScriptExecuter executer)
            {
                this.LogError($"The selected Database Connection ({this.DatabaseConnectionName}) is not an IChangeScriptProvider, and thus does not support running Database Change Scripts.");
                return;
            }

            // This one state object serves both the initialization check and, below, the filter of
            // already-run scripts, matched on ScriptId.
            var state = await executer.GetStateAsync(context.CancellationToken);
            if (!state.IsInitialized)
            {
                if (!this.InitializeDatabase)
                {
                    this.LogError($"The selected Database Connection ({this.DatabaseConnectionName}) has not been initialized, and thus cannot have Database Change Scripts run against it yet. Initialize it or set InitializeIfNeeded.");
                    return;
                }
                this.LogInformation("Initializing database...");
                await executer.InitializeDatabaseAsync(context.CancellationToken);
                this.LogInformation("Database initialized.");
            }

            // Releases are compared as numbers from DB.NumericReleaseNumber, so scripts of this
            // release and all earlier ones qualify. For example, if the current release maps to
            // 300, unrun scripts at 200 and 300 pass and one at 400 is left out.
            long release = DB.NumericReleaseNumber(bm.ReleaseNumber);
            var scripts = DB.DatabaseChangeScripts_GetChangeScripts(bm.ApplicationId)
                .Where(s => !state.Scripts.Any(r => r.Id.ScriptId == s.Script_Id) && s.Numeric_Release_Number <= release)
                .OrderBy(s => s.Numeric_Release_Number).ThenBy(s => s.Script_Name)
                .ToList();
            this.LogInformation($"Running {scripts.Count} Database Change Scripts...");
            foreach (var script in scripts)
            {
                // A script tied to a deployable is skipped only when the context has a positive
                // DeployableId that differs from it. Scripts with no deployable, or any script
                // when the context has no deployable, always run. The count logged above still
                // includes the skipped scripts.
                if (script.Deployable_Id != null && bm.DeployableId > 0 && script.Deployable_Id != bm.DeployableId)
                {
                    this.LogDebug($"Change script \"{script.Script_Name}\" is associated with a different deployable than the containing action group and will not be run against this provider.");
                    continue;
                }

                this.LogDebug("Executing " + script.Script_Name);
                await executer.ExecuteChangeScriptAsync(new ChangeScriptId(script.Script_Id, script.Numeric_Release_Number, script.Script_Guid), script.Script_Name, script.Script_Text, context.CancellationToken);
            }
            this.LogDebug("Database change script execution complete.");
        }
    }
}
