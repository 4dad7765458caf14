// Plain stand-in of the host server: writes a configuration file instance of the store, with its variables replaced.
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    public sealed partial class ConfigurationFileDeploymentOptions
    {
        public int ConfigurationFileId { get; set; }
        public string InstanceName { get; set; }
        /// <summary>Null for the latest version.</summary>
        public int? VersionNumber { get; set; }
        /// <summary>"N" for none; any other code replaces variable references.</summary>
        public string VariableReplacementCode { get; set; }
    }

    public sealed partial class ConfigurationFileDeployer
    {
        private readonly ConfigurationFileDeploymentOptions options;
        public ConfigurationFileDeployer(ConfigurationFileDeploymentOptions options) => this.options = options;

        /// <summary>Writes the instance's text; false when the file has no such instance in that version.</summary>
        public Task<bool> WriteAsync(IBuildMasterContext context, IVariableEvaluationContext variables, TextWriter writer)
        {
            var version = DB.Rows<ConfigurationFileVersions>("ConfigurationFileVersions")
                .Where(v => v.ConfigurationFile_Id == this.options.ConfigurationFileId && string.Equals(v.Instance_Name, this.options.InstanceName, StringComparison.OrdinalIgnoreCase))
                .Where(v => this.options.VersionNumber == null || v.Version_Number == this.options.VersionNumber)
                .OrderByDescending(v => v.Version_Number)
                .FirstOrDefault();
            if (version == null)
                return Task.FromResult(false);
            var text = version.File_Text ?? string.Empty;
            writer.Write(this.options.VariableReplacementCode == "N" ? text : VariableExpressionTree.Parse(text, Data.Domains.VariableSupportCodes.New).Evaluate(variables).ToString());
            return Task.FromResult(true);
        }
    }
}
