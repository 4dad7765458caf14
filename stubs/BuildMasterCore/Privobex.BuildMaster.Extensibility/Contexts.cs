// Plain stand-in of the host's BuildMaster SDK (contexts): not the real server.
namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>The ids of what a component runs for (application, release, build, stage ...).</summary>
    public partial interface IBuildMasterContext
    {
        int? ApplicationId { get; }
        int? ReleaseId { get; }
        int? BuildId { get; }
        int? DeployableId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ExecutionId { get; }
        string PipelineStageName { get; }
    }

    /// <summary>The older context of legacy components: numbers instead of ids.</summary>
    public partial interface IGenericBuildMasterContext
    {
        int? ApplicationId { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        int? DeployableId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ExecutionId { get; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions
{
    /// <summary>Directories of a legacy action that runs on an agent.</summary>
    public partial interface IAgentBasedActionExecutionContext : IGenericBuildMasterContext
    {
        string BaseWorkingDirectory { get; }
        string SourceDirectory { get; }
        string TargetDirectory { get; }
        string TempDirectory { get; }
    }
}

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    using Privobex.Extensibility.VariableFunctions;

    /// <summary>The older function API: a scalar evaluated against the legacy context.</summary>
    public abstract partial class ScalarVariableFunctionBase : ScalarVariableFunction
    {
        protected sealed override object EvaluateScalar(IVariableFunctionContext context) => this.EvaluateScalar((IGenericBuildMasterContext)context);
        protected abstract object EvaluateScalar(IGenericBuildMasterContext context);
    }

    [Flags]
    public enum VariableFunctionScope { Release = 1, BuildOrRelease = 2, Execution = 4, All = 7 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class VariableFunctionPropertiesAttribute : Attribute
    {
        public string LegacyAlias { get; set; }
        public VariableFunctionScope Scope { get; set; }
        public string Category { get; set; }
    }
}
