/*
 * Executes every script file in a directory on the context's agent against a database connection.
 * Files are listed through the agent's IFileOperationsExecuter using the include and exclude
 * masks, then sorted by full path. Each file is read whole as text and sent on its own to
 * ExecuteQueryAsync. If no files match, the operation logs a warning and returns.
 */
using System.ComponentModel;
using System.IO;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>
    /// The operation of the legacy Execute Database Scripts on Disk action: runs the files of a directory of the server in
    /// context that the masks select, in path order.
    /// </summary>
    [DisplayName("Execute Database Scripts on Disk")]
    [Description("Finds files matching a search mask (e.g. *.sql) and executes those scripts against a database connection.")]
    [ScriptAlias("Execute-DatabaseScripts")]
    [Tag("databases")]
    public sealed class ExecuteScriptsOperation : DatabaseOperationBase
    {
        [ScriptAlias("Include")]
        public IEnumerable<string> Includes { get; set; }
        [ScriptAlias("Exclude")]
        public IEnumerable<string> Excludes { get; set; }
        [ScriptAlias("From")]
        [DisplayName("From directory")]
        [PlaceholderText("$WorkingDirectory")]
        public string SourceDirectory { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            using var connection = this.GetDatabaseConnection(context);
            this.LogDebug("Loading scripts to execute...");
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var directory = context.ResolvePath(this.SourceDirectory);
            // A null Includes becomes the single mask "*". OfType keeps only file entries and
            // drops directories. Sorting by full path runs 01_a.sql before 02_b.sql in the same
            // folder.
            var scripts = (await fileOps.GetFileSystemInfosAsync(directory, new MaskingContext(this.Includes ?? new[] { "*" }, this.Excludes))).OfType<SlimFileInfo>().OrderBy(f => f.FullName).ToList();
            if (scripts.Count == 0)
            {
                this.LogWarning("No scripts were found to execute.");
                return;
            }

            this.LogInformation($"Executing {scripts.Count} script files...");
            foreach (var script in scripts)
            {
                // The logged name drops the directory prefix and any leading separators; for
                // example, C:\w\sql\a.sql under C:\w is logged as sql\a.sql.
                this.LogDebug($"Executing {script.FullName.Substring(directory.Length).TrimStart('/', '\\')}...");
                using var reader = new StreamReader(await fileOps.OpenFileAsync(script.FullName, FileMode.Open, FileAccess.Read));
                await connection.ExecuteQueryAsync(await reader.ReadToEndAsync());
            }
            this.LogInformation("Script execution complete.");
        }
    }
}
