/*
 * Expands variable references in a text argument. When the host context can run operations,
 * expansion goes to that context; otherwise the text is parsed with the legacy expression parser
 * and evaluated against a legacy build context.
 */
using System.ComponentModel;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using BMData = Privobex.BuildMaster.Data;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [ScriptAlias("ExpandVariables")]
    [Undisclosed]
    public sealed class ExpandVariablesVariableFunction : VariableFunction
    {
        /// <summary>
        /// Bound to the first positional argument of the script call.
        /// </summary>
        [VariableFunctionParameter(0)]
        [DisplayName("text")]
        [Description("The text to expand.")]
        public string Text { get; set; }

        public override RuntimeValue Evaluate(IVariableFunctionContext context)
        {
            // The operation-context path is tried first; only a context that lacks it falls
            // through to the legacy parser below.
            var operationContext = context as IOperationExecutionContext;
            if (operationContext != null)
                return operationContext.ExpandVariables(this.Text ?? string.Empty);

            try
            {
                // A null Text is treated as empty on both paths, so parsing never receives null.
                var tree = VariableExpressionTree.Parse(this.Text ?? string.Empty, BMData.Domains.VariableSupportCodes.New);
                // The cast throws if the context is not a build context; the catch below then
                // handles it like a parse failure.
                var buildContext = new LegacyVariableEvaluationContext((IGenericBuildMasterContext)context);
                return tree.Evaluate(buildContext);
            }
            catch
            {
                // Any failure, whether parsing, the cast or evaluation, returns the raw text
                // unexpanded, which may be null.
                return this.Text;
            }
        }
    }
}
