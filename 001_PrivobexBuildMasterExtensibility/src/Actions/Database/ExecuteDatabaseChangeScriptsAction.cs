using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Execute Database Change Scripts")]
    [Description("Executes change scripts associated with the current release and any change scripts from prior releases that have not been run against the database to date.")]
    [CustomEditor(typeof(ExecuteDatabaseChangeScriptsActionEditor))]
    [Tag("databases")]
    [Tag("change-scripts")]
    public sealed class ExecuteDatabaseChangeScriptsAction : DatabaseBaseAction
    {
        [Persistent]
        public bool InitializeDatabase { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Execute Database Change Scripts Against ",
                new Hilite(this.GetProviderNameSafe())));
        }

        /// <summary>
        /// Gathers the application's change scripts here, then hands them serialized to
        /// ProcessRemoteCommand, which runs where the connection is made.
        /// </summary>
        protected override void Execute()
        {
            var scriptBundles = DB.DatabaseChangeScripts_GetChangeScripts(this.Context.ApplicationId)
                .Select(s => new ChangeScript2
                {
                    Script_Id = s.Script_Id,
                    Script_Name = s.Script_Name,
                    Script_Text = s.Script_Text,
                    Numeric_Release_Number = s.Numeric_Release_Number,
                    Deployable_Id = s.Deployable_Id,
                    Script_Guid = s.Script_Guid
                })
            .ToList();

            // The provider is set before the remote call so ProcessRemoteCommand can use and then
            // dispose it.
            this.Provider = this.GetDatabaseConnection();
            this.ExecuteRemoteCommand("scripts", Persistence.SerializeToBase64String(scriptBundles));
        }

        /// <summary>
        /// Runs pending scripts: checks provider support and initialization, then runs scripts not
        /// yet recorded by the database, up to the current release. Always returns null; failures
        /// are logged or thrown.
        /// </summary>
        protected override string ProcessRemoteCommand(string name, string[] args)
        {
            try
            {
                var dbProvider = this.Provider as IChangeScriptExecuter;
                // Subscribes before any provider call so messages from state checks and
                // initialization are logged as well.
                this.Provider.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
                if (dbProvider == null)
                {
                    this.LogError("The selected Database Connection ({0}) is not an IChangeScriptProvider, and thus does not support running Database Change Scripts.", this.GetProviderNameSafe());
                    return null;
                }

                // Async provider calls are blocked on through Task.Run, keeping this method
                // synchronous.
                var state = Task.Run(() => dbProvider.GetStateAsync(CancellationToken.None)).GetAwaiter().GetResult();
                // An uninitialized database is initialized only when InitializeDatabase is set;
                // otherwise the action logs an error and stops without running any script.
                if (!state.IsInitialized)
                {
                    if (this.InitializeDatabase)
                    {
                        this.LogInformation("Initializing database...");
                        Task.Run(() => dbProvider.InitializeDatabaseAsync(CancellationToken.None)).GetAwaiter().GetResult();
                        this.LogInformation("Database initialized.");
                    }
                    else
                    {
                        this.LogError($"The selected Database Connection ({this.GetProviderNameSafe()}) has not been initialized, " +
                            "and thus cannot have Database Change Scripts run against it yet. To resolve this error, either manually initialize the Database Connection using the " +
                            "\"Initialize Database Button\" on this Database Connection's overview page, or set the \"InitializeDatabase\" property on this action.");
                        return null;
                    }
                }

                var allScripts = (List<ChangeScript2>)Persistence.DeserializeFromBase64String(args[0]);
                this.LogDebug("Total Scripts in BuildMaster: " + allScripts.Count);
                this.LogDebug("Scripts Reported Run by Target DB: " + state.Scripts.Count);
                this.LogDebug("Determining scripts that need to be run...");

                // Keeps scripts whose id the database has not reported as run, up to the current
                // release number, ordered by release then name, so earlier releases' scripts
                // always run first.
                var scriptsToRun = allScripts.GroupJoin(
                        state.Scripts,
                        s1 => s1.Script_Id,
                        s2 => s2.Id.ScriptId,
                        (s1, s2) => s2.Any() ? null : s1
                    )
                    .Where(cs => cs != null)
                    .Where(cs => cs.Numeric_Release_Number <= this.Context.NumericReleaseNumber)
                    .OrderBy(cs => cs.Numeric_Release_Number)
                    .ThenBy(cs => cs.Script_Name)
                    .ToList();

                this.LogInformation("Running {0} Database Change Scripts...", scriptsToRun.Count);

                foreach (var script in scriptsToRun)
                {
                    // A script tied to a deployable is skipped only when the context has a
                    // deployable (id above 0) and it differs; scripts with no deployable always
                    // run.
                    if ((script.Deployable_Id != null) && (this.Context.DeployableId > 0) && (script.Deployable_Id != this.Context.DeployableId))
                    {
                        this.LogDebug("Change script \"{0}\" is associated with a different deployable than the containing action group and will not be run against this provider.", script.Script_Name);
                        continue;
                    }

                    this.LogDebug("Executing " + script.Script_Name);
                    Task.Run(() =>
                        dbProvider.ExecuteChangeScriptAsync(
                            new ChangeScriptId(script.Script_Id, script.Numeric_Release_Number, script.Script_Guid),
                            script.Script_Name,
                            script.Script_Text,
                            CancellationToken.None
                        )
                    )
                    .GetAwaiter().GetResult();

                    // Checked after each script, so a cancel or timeout stops between scripts,
                    // never partway through one.
                    this.ThrowIfCanceledOrTimeoutExpired();
                }

                this.LogDebug("Database change script execution complete.");
                return null;
            }
            finally
            {
                // Disposes the provider on every path, including the early returns and any
                // exception.
                this.Provider?.Dispose();
            }
        }

        /// <summary>
        /// Serializable so the script list can cross to the remote side as a Base64 string.
        /// </summary>
        [Serializable]
        private sealed class ChangeScript2
        {
            public int Script_Id { get; set; }
            public string Script_Name { get; set; }
            public string Script_Text { get; set; }
            public long Numeric_Release_Number { get; set; }
            public int? Deployable_Id { get; set; }
            public Guid Script_Guid { get; set; }
        }
        [Serializable]
        private sealed class ScriptResult
        {
            public int ScriptId { get; set; }
            public string Succeeded { get; set; }
            public string Log { get; set; }
        }
    }
}
