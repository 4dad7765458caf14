/*
 * Runs each script file found under the action's source directory against the configured database
 * provider. ExecuteProviderBasedAction lists that directory through the agent's file-operations
 * service, keeps the entries that match SearchPattern, and sorts them by path. It then runs each
 * file's text as one query, one file at a time, waiting for each to finish. GetActionDescription
 * builds the action's summary from the same pattern and the provider name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using static Privobex.Util.Files;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Execute Database Scripts on Disk")]
    [Description("Finds files matching a search mask (e.g. *.sql) and executes those scripts against a database connection.")]
    [CustomEditor(typeof(ExecuteScriptsActionEditor))]
    [Tag("databases")]
    public sealed class ExecuteScriptsAction : DatabaseBaseAction
    {
        [Persistent]
        public string SearchPattern { get; set; }
        [Persistent]
        public bool WarnIfNoScripts { get; set; } = true;

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Execute ",
                    new Hilite(this.SearchPattern),
                    " Against ",
                    new Hilite(this.GetProviderNameSafe())
                ),
                new RichDescription(
                    "from ",
                    new DirectoryHilite(
                        this.OverriddenSourceDirectory
                    )
                )
            );
        }
        protected override void ExecuteProviderBasedAction()
        {
            LogDebug("Loading scripts to execute...");

            var fileOps = base.Context.Agent.GetService<IFileOperationsExecuter>();

            var dir = fileOps.GetDirectoryEntry(
                new GetDirectoryEntryCommand
                {
                    Path = base.Context.SourceDirectory,
                    IncludeRootPath = true,
                    Recurse = true
                }
            ).Entry;
            // Only file entries that match the pattern are kept, with "*" passed to CoalesceStr as
            // the fallback when SearchPattern is unset. Sorting by full path sets the run order,
            // so "01_tables.sql" runs before "02_data.sql" in the same folder.
            var scripts = Comparison
                .GetMatches(base.Context.SourceDirectory, dir, new[] { Util.CoalesceStr(this.SearchPattern, "*") })
                .OfType<FileEntryInfo>()
                .OrderBy(f => f.Path)
                .ToList();

            // When nothing matches, the action ends here without touching the database.
            // WarnIfNoScripts only decides whether that is logged as a warning or as information.
            if (scripts.Count == 0)
            {
                this.Log(this.WarnIfNoScripts ? MessageLevel.Warning : MessageLevel.Information, "No scripts were found to execute.");
                return;
            }

            this.LogInformation($"Executing {scripts.Count} script files...");

            foreach (var script in scripts)
            {
                // Logs the path relative to the source directory. With source "/work" and file
                // "/work/db/01.sql", Substring leaves "/db/01.sql" and Trim leaves "db/01.sql".
                this.LogDebug("Executing {0}...", script.Path.Substring(base.Context.SourceDirectory.Length).Trim(fileOps.DirectorySeparator));

                string query = fileOps.ReadAllText(script.Path);
                // Blocks until the query finishes. GetResult rethrows a failing query's exception,
                // so the loop stops and later scripts are not run.
                Task.Run(() => this.Provider.ExecuteQueryAsync(query)).GetAwaiter().GetResult();
            }

            this.LogInformation("Script execution complete.");
        }
    }
}
