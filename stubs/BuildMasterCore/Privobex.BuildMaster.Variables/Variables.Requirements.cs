// Plain stand-in of the host's variable engine: the variables of a promotion, and a text parsed once and evaluated
// against a context.
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>The legacy context of a promotion: its application, release and build, and its first target environment.</summary>
    public sealed partial class SimpleBuildMasterContext : IGenericBuildMasterContext
    {
        public SimpleBuildMasterContext(PromotionContext context)
        {
            this.ApplicationId = context.ApplicationId;
            this.ReleaseNumber = context.ReleaseNumber;
            this.BuildNumber = context.BuildNumber;
            this.EnvironmentId = context.EnvironmentIds.Cast<int?>().FirstOrDefault();
        }

        public int? ApplicationId { get; }
        public string ReleaseNumber { get; }
        public string BuildNumber { get; }
        public int? DeployableId => null;
        public int? EnvironmentId { get; }
        public int? ServerId => null;
        public int? ExecutionId => null;
    }
}

namespace Privobex.BuildMaster.Variables
{
    /// <summary>The variables in scope of a context, as the legacy evaluation finds them.</summary>
    public sealed partial class BuildMasterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly LegacyVariableEvaluationContext variables;
        public BuildMasterVariableEvaluationContext(IGenericBuildMasterContext context) => this.variables = new LegacyVariableEvaluationContext(context);
        public RuntimeValue? TryGetVariableValue(string name) => this.variables.TryGetVariableValue(name);
    }
}

namespace Privobex.ExecutionEngine.Variables
{
    public sealed partial class ProcessedString
    {
        private readonly VariableExpressionTree expression;
        private ProcessedString(VariableExpressionTree expression) => this.expression = expression;

        public static ProcessedString Parse(string text) => new(VariableExpressionTree.Parse(text, null));
        public Task<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context) => Task.FromResult(this.expression.Evaluate(context));
    }
}
