/*
 * Writes an updater program for one database type. It finds the DatabaseConnection component whose
 * display name (or class name, if there is no attribute) matches DatabaseType. If a directory is
 * given, it reads that directory's files into a map from relative path to text. It passes the type
 * and map, with the application, deployable, release and connection string, to
 * ChangeScripter.Generate and copies the resulting stream into the output file. Unlike the other
 * database operations, it uses no stored connection.
 */
using System.ComponentModel;
using System.IO;
using Privobex.Agents;
using Privobex.BuildMaster.DatabaseConnections;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Database
{
    /// <summary>
    /// The operation of the legacy Build Database Updater Executable action: writes a program that runs the release's
    /// change scripts (and the files of a directory, when given) against a database of the named type.
    /// </summary>
    [DisplayName("Build Database Updater Executable")]
    [Description("Generates an executable file that can act as a self-installing package of database change scripts.")]
    [ScriptAlias("Package-DatabaseChangeScripts")]
    [Tag("databases")]
    public sealed class PackageChangeScriptsOperation : ExecuteOperation
    {
        [ScriptAlias("DatabaseType")]
        [DisplayName("Database type")]
        [SuggestableValue(typeof(DatabaseTypeSuggestionProvider))]
        public string DatabaseType { get; set; }
        /// <summary>
        /// Resolved against the context when the file is written; null falls back to
        /// bmdbupdate.exe.
        /// </summary>
        [ScriptAlias("ExecutableName")]
        [DisplayName("Executable file")]
        [PlaceholderText("bmdbupdate.exe")]
        public string ExecutableName { get; set; }
        [ScriptAlias("ConnectionString")]
        public string ConnectionString { get; set; }
        /// <summary>
        /// Null means no extra scripts. Otherwise, the files the agent lists under the resolved
        /// directory with MaskingContext.Default are included.
        /// </summary>
        [ScriptAlias("AdditionalFiles")]
        [DisplayName("Include the scripts of directory")]
        public string AdditionalFilesPath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription("Build ", new Hilite(config[nameof(ExecutableName)])), new RichDescription("using ", new Hilite(config[nameof(DatabaseType)])));

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var bm = (IGenericBuildMasterContext)context;
            // An unmatched type throws ExecutionFailureException before any file is read or
            // written. If two components share a name, the first one listed is used.
            var providerType = ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>().Select(c => c.ComponentType)
                .FirstOrDefault(t => string.Equals(t.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? t.Name, this.DatabaseType, StringComparison.OrdinalIgnoreCase))
                ?? throw new ExecutionFailureException($"There is no database type \"{this.DatabaseType}\".");
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            this.LogInformation("Generating change scripter...");

            var additionalScripts = new Dictionary<string, string>();
            if (this.AdditionalFilesPath != null)
            {
                var directory = context.ResolvePath(this.AdditionalFilesPath);
                foreach (var file in (await fileOps.GetFileSystemInfosAsync(directory, MaskingContext.Default)).OfType<SlimFileInfo>())
                {
                    using var reader = new StreamReader(await fileOps.OpenFileAsync(file.FullName, FileMode.Open, FileAccess.Read));
                    additionalScripts[file.FullName.Substring(directory.Length).TrimStart('/', '\\').Replace('\\', '/')] = await reader.ReadToEndAsync();
                }
            }

            // The generated stream and the output file are both disposed after the copy.
            // FileMode.Create replaces any file already at that path.
            using (var changeScripter = ChangeScripter.Generate(providerType, bm.ApplicationId, bm.DeployableId, bm.ReleaseNumber, this.ConnectionString, additionalScripts))
            using (var output = await fileOps.OpenFileAsync(context.ResolvePath(this.ExecutableName ?? "bmdbupdate.exe"), FileMode.Create, FileAccess.Write))
                changeScripter.CopyTo(output);
            this.LogDebug("Database updater executable created.");
        }
    }
}
