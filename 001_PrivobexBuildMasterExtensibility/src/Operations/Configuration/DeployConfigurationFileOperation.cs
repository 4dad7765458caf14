/*
 * Writes an instance of a configuration file to a directory on the server in context. ExecuteAsync
 * resolves the file and release version through FindFile and stops quietly when none is found,
 * since FindFile already logged the error. Otherwise it builds deployment options from the file,
 * instance, version, resolved directory and optional file name. The deployer runs against the
 * BuildMaster context and the agent, and its messages are forwarded to this operation's log.
 */
using System.ComponentModel;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Configuration
{
    /// <summary>
    /// The operation of the legacy Deploy Configuration File action: writes an instance of a configuration file to a
    /// directory of the server in context.
    /// </summary>
    [DisplayName("Deploy Configuration File")]
    [Description("Deploys an instance of a configuration file to disk.")]
    [ScriptAlias("Deploy-ConfigurationFile")]
    [DefaultProperty(nameof(ConfigurationFileName))]
    [Tag("configuration-files")]
    public sealed class DeployConfigurationFileOperation : ConfigurationFileOperationBase
    {
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            var bm = (IGenericBuildMasterContext)context;
            var (file, version) = this.FindFile(bm);
            if (file == null)
                return Complete;

            var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions
            {
                ConfigurationFileId = file.ConfigurationFile_Id,
                InstanceName = this.InstanceName,
                VersionNumber = version,
                TargetDirectory = context.ResolvePath(this.TargetDirectory),
                FileName = Util.NullIf(this.OutputFileName, string.Empty)
            });
            // The handler is attached before Deploy so that every message the deployer raises
            // reaches this operation's log.
            deployer.MessageLogged += (s, e) => ((ILogSink)this).Log(e);
            deployer.Deploy(bm, context.Agent);
            return Complete;
        }
    }
}
