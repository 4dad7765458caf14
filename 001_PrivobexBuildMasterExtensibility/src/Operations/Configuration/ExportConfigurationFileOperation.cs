/*
 * Exports an instance of a configuration file as a single file on the server in context.
 * ExecuteAsync resolves the file and release version through FindFile and returns quietly when
 * none is found. It opens the output file, created or truncated, on the agent and wraps it in a
 * UTF-8 writer. A deployer built from the file, instance and version then writes the content into
 * that writer. Success is logged only when the deployer reports that it wrote the file.
 */
using System.ComponentModel;
using System.IO;
using Privobex.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Configuration
{
    /// <summary>
    /// The operation of the legacy Export Configuration File action: writes an instance of a configuration file as a
    /// file of the server in context (named after the file's path unless a name is given).
    /// </summary>
    [DisplayName("Export Configuration File")]
    [Description("Writes an instance of a configuration file to a file.")]
    [ScriptAlias("Export-ConfigurationFile")]
    [DefaultProperty(nameof(ConfigurationFileName))]
    [Tag("configuration-files")]
    public sealed class ExportConfigurationFileOperation : ConfigurationFileOperationBase
    {
        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var bm = (IGenericBuildMasterContext)context;
            var (file, version) = this.FindFile(bm);
            if (file == null)
                return;

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            // When OutputFileName is empty, the configuration file's own path is combined with the
            // target directory.
            var outputFile = fileOps.CombinePath(context.ResolvePath(this.TargetDirectory), Util.CoalesceStr(this.OutputFileName, file.FilePath_Text));
            this.LogDebug("Writing configuration file to " + outputFile + "...");
            // FileMode.Create truncates an existing file. The using declaration disposes the
            // writer, flushing it, only when the method ends, after Write has run.
            using var writer = new StreamWriter(await fileOps.OpenFileAsync(outputFile, FileMode.Create, FileAccess.Write), PrivobexLib.UTF8Encoding);
            var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions { ConfigurationFileId = file.ConfigurationFile_Id, InstanceName = this.InstanceName, VersionNumber = version });
            deployer.MessageLogged += (s, e) => ((ILogSink)this).Log(e);
            // The deployer's boolean result decides whether success is logged; a false result
            // leaves any failure details to the deployer's forwarded messages.
            if (deployer.Write(bm, writer))
                this.LogInformation("Configuration file exported.");
        }
    }
}
