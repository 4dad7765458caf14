/*
 * Builds a standalone database updater executable for the current release and writes it to the
 * target directory on the agent. Execute can optionally read every file under the source directory
 * as extra scripts. It passes those, along with the provider type, application, deployable,
 * release number and connection string, to ChangeScripter.Generate, then copies the generated
 * content to the output file. OnDeserializedMissingProperties fills ProviderType and
 * ConnectionString from persisted keys this class does not declare, by looking up a stored
 * database connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Agents;
using Privobex.BuildMaster.DatabaseConnections;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.BuildMaster.Files;
using static Privobex.Util.Files;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    [DisplayName("Build Database Updater Executable")]
    [Description("Generates an executable file that can act as a self-installing package of database change scripts.")]
    [CustomEditor(typeof(PackageChangeScriptsActionEditor))]
    [Tag("databases")]
    [Tag("change-scripts")]
    public sealed class PackageChangeScriptsAction : AgentBasedActionBase, IMissingPersistentPropertyHandler
    {
        [Persistent]
        public string ProviderType { get; set; }
        [Persistent]
        public string ConnectionString { get; set; }
        [Persistent]
        public string ExecutableName { get; set; } = "bmdbupdate.exe";
        [Persistent]
        public bool IncludeAdditionalScriptFiles { get; set; }

        protected override void Execute()
        {
            var fileOps = this.Context.Agent.GetService<IFileOperationsExecuter>();

            this.LogInformation("Generating change scripter...");

            // Stays empty unless IncludeAdditionalScriptFiles is set, so Generate gets a
            // dictionary in every case, never null.
            Dictionary<string, string> additionalScripts = new Dictionary<string, string>();
            if (this.IncludeAdditionalScriptFiles)
            {
                var scriptFiles = fileOps.GetDirectoryEntry(
                    new GetDirectoryEntryCommand
                    {
                        Path = this.Context.SourceDirectory,
                        IncludeRootPath = true,
                        Recurse = true
                    }
                ).Entry
                   .FlattenWithFiles()
                   .OfType<ExtendedFileEntryInfo>()
                   ;
                // Keys are paths relative to the source directory, with forward slashes. Source
                // "C:\src" and file "C:\src\sub\a.sql" give "\sub\a.sql", then "sub\a.sql", then
                // "sub/a.sql". Values are each file's full text.
                additionalScripts = scriptFiles.ToDictionary(
                    e => e.Path.Substring(this.Context.SourceDirectory.Length).TrimStart('/', '\\').Replace('\\', '/'),
                    e => fileOps.ReadAllText(e.Path)
                );
            }

            // ProviderType is expected in "FullName,AssemblyName" form, the form that both the
            // editor and the missing-property handler write, so Type.GetType can resolve it.
            using (var changeScripter = ChangeScripter.Generate(
                Type.GetType(this.ProviderType),
                this.Context.ApplicationId,
                this.Context.DeployableId,
                this.Context.ReleaseNumber,
                this.ConnectionString,
                additionalScripts
            ))
            {
                string outputFile = fileOps.CombinePath(this.Context.TargetDirectory, this.ExecutableName);
                // FileMode.Create replaces any existing file of that name. Both using blocks
                // dispose the file and the generated scripter even when copying throws.
                using (var outFile = fileOps.OpenFile(outputFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    changeScripter.CopyTo(outFile);
                }
            }

            this.LogDebug("Database updater executable created.");
        }

        public override ExtendedRichDescription GetActionDescription()
        {

            string providerName;
            try
            {
                // The catch covers a type that fails to load or lacks a DisplayName attribute,
                // since either leaves a null reference here. In that case the raw ProviderType
                // string is shown instead.
                providerName = Type.GetType(this.ProviderType).GetCustomAttribute<DisplayNameAttribute>().DisplayName;
            }
            catch
            {
                providerName = this.ProviderType;
            }

            var downloadTarget = new RichDescription(
                "in ",
                new DirectoryHilite(this.OverriddenTargetDirectory),
                " using ",
                new Hilite(providerName)
            );
            if (this.IncludeAdditionalScriptFiles)
                downloadTarget.AppendContent(" including files in ", new DirectoryHilite(this.OverriddenSourceDirectory));

            return new ExtendedRichDescription(
                new RichDescription(
                    "Build ",
                    new Hilite(this.ExecutableName)
                ),
                downloadTarget
            );
        }

        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            // The provider id is read from "ProviderId", or else from "DatabaseProviderId". When
            // the parse yields null, the ?? turns it into 0, which switches the lookup to the
            // connection name.
            int providerId = Privobex.AH.ParseInt(missingProperties.GetValueOrDefault("ProviderId") ?? missingProperties.GetValueOrDefault("DatabaseProviderId")) ?? 0;
            DatabaseConnection conn = null;
            if (providerId == 0)
            {
                string providerName = missingProperties.GetValueOrDefault("ProviderName");
                if (!string.IsNullOrEmpty(providerName))
                {
                    // The name match ignores case, and the first matching connection wins if
                    // several share a name.
                    var inst = Data.DB.DatabaseConnections_GetConnections(null, null)
                        .FirstOrDefault(p => string.Equals(p.DatabaseConnection_Name, providerName, StringComparison.OrdinalIgnoreCase));
                    if (inst != null)
                        conn = (DatabaseConnection)Persistence.DeserializeFromPersistedObjectXml(inst.DatabaseConnection_Configuration);
                }
            }
            else
            {
                var inst = Privobex.BuildMaster.Data.DB.DatabaseConnections_GetConnection(providerId);
                if (inst != null)
                    conn = (DatabaseConnection)Persistence.DeserializeFromPersistedObjectXml(inst.DatabaseConnection_Configuration);
            }

            // When no connection is found, ProviderType and ConnectionString keep whatever values
            // they already held.
            if (conn != null)
            {
                var cname = conn.GetType();
                this.ProviderType = cname.FullName + "," + cname.Assembly.GetName().Name;
                // The connection's own connection string is copied only when the
                // "UseProviderConnectionString" value parses as true. Otherwise the action's
                // ConnectionString is left unchanged.
                if (Privobex.Util.Bool.ParseF(missingProperties.GetValueOrDefault("UseProviderConnectionString")))
                    this.ConnectionString = conn.ConnectionString;
            }
        }
    }
}
