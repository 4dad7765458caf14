// Plain stand-in of the host server: the context the server hands to components, with the ids the host program sets.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardContext : IBuildMasterContext, IGenericBuildMasterContext, IVariableFunctionContext, IAgentBasedActionExecutionContext, IVariableEvaluationContext
    {
        public int? ApplicationId { get; set; }
        public int? ReleaseId { get; set; }
        public int? BuildId { get; set; }
        public int? DeployableId { get; set; }
        public int? EnvironmentId { get; set; }
        public int? ServerId { get; set; }
        public int? ExecutionId { get; set; }
        public string PipelineStageName { get; set; }
        public int? ProjectId => this.ApplicationId;
        public string ReleaseNumber => DB.Releases_GetReleaseSlimById(this.ReleaseId)?.Release_Number;
        public string BuildNumber => DB.Builds_GetBuildById(this.BuildId)?.Build_Number;

        public string BaseWorkingDirectory { get; set; }
        public string SourceDirectory { get; set; }
        public string TargetDirectory { get; set; }
        public string TempDirectory { get; set; }

        public RuntimeValue? TryGetVariableValue(string name) => VariableScopes.Find(name, this.ApplicationId, this.ReleaseId, this.BuildId, this.EnvironmentId, this.ServerId);
    }
}
