// Plain stand-in of the host server: the older, synchronous deployment of a configuration file instance that the legacy
// configuration actions call: the text goes to a writer, or to a file of the agent, and a deployment is recorded (table
// ConfigurationFileDeployments).
using System.IO;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.Diagnostics;
using Privobex.Extensibility.Agents;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    public sealed partial class ConfigurationFileDeploymentOptions
    {
        /// <summary>The directory of the agent the file is deployed to.</summary>
        public string TargetDirectory { get; set; }
        /// <summary>Null for the configuration file's own path.</summary>
        public string FileName { get; set; }
    }

    public sealed partial class ConfigurationFileDeployer : ILogSink
    {
        public event EventHandler<IMessage> MessageLogged;
        public void Log(IMessage message) => this.MessageLogged?.Invoke(this, message);

        /// <summary>Writes the instance's text (variables, the execution's too, replaced as the file says); false, with an error logged, when the file
        /// has no such instance in that version.</summary>
        public bool Write(IGenericBuildMasterContext context, TextWriter writer)
        {
            var file = DB.ConfigurationFiles_GetConfigurationFile(this.options.ConfigurationFileId).ConfigurationFiles_Extended.FirstOrDefault();
            this.options.VariableReplacementCode ??= file?.VariableReplacement_Code;
            var variables = new LegacyVariableEvaluationContext(context, (context as IActionExecutionContext)?.Variables);
            if (this.WriteAsync(context as IBuildMasterContext, variables, writer).GetAwaiter().GetResult())
                return true;
            this.LogError($"Configuration file {file?.FilePath_Text ?? "#" + this.options.ConfigurationFileId} has no instance \"{this.options.InstanceName}\"{(this.options.VersionNumber == null ? string.Empty : " in version " + this.options.VersionNumber)}.");
            return false;
        }

        /// <summary>Writes the instance to the target directory of the agent and records the deployment.</summary>
        public bool Deploy(IGenericBuildMasterContext context, Agent agent)
        {
            var text = new StringWriter();
            if (!this.Write(context, text))
                return false;

            var fileOps = agent.GetService<IFileOperationsExecuter>();
            var file = DB.ConfigurationFiles_GetConfigurationFile(this.options.ConfigurationFileId).ConfigurationFiles_Extended.First();
            var path = fileOps.CombinePath(this.options.TargetDirectory, this.options.FileName ?? file.FilePath_Text);
            this.LogInformation($"Writing {path}...");
            fileOps.CreateDirectoryAsync(Path.GetDirectoryName(path)).GetAwaiter().GetResult();
            FileOperationsExecuter.WriteAllText(fileOps, path, text.ToString());
            DB.Insert("ConfigurationFileDeployments", "Deployment_Id", new
            {
                ConfigurationFile_Id = this.options.ConfigurationFileId,
                Instance_Name = this.options.InstanceName,
                Version_Number = this.options.VersionNumber,
                Execution_Id = context.ExecutionId,
                Server_Id = context.ServerId,
                Target_Path = path
            });
            return true;
        }
    }
}
