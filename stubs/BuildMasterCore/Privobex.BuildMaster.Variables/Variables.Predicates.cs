// Plain stand-in of the host's variable engine: legacy function lookup and how a variable name is written.
using Privobex.ExecutionEngine;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    public sealed partial class VariableExpressionTree
    {
        /// <summary>The name as a reference: %name% in the legacy syntax, else $name.</summary>
        public static string FormatVariableName(string name, string variableSupportCode) =>
            variableSupportCode == Data.Domains.VariableSupportCodes.Legacy ? "%" + name + "%" : new RuntimeVariableName(name, RuntimeValueType.Scalar).ToString();
    }

    public sealed partial class LegacyVariableEvaluationContext
    {
        /// <summary>The variable function of that alias, or null.</summary>
        public VariableFunction GetFunctionByAlias(string alias) => VariableFunctionRegistry.Create(alias);
    }
}
