/*
 * IsContingentPromotion script function that ignores its context and returns false on every call.
 */
using Privobex.Extensibility.VariableFunctions;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [ScriptAlias("IsContingentPromotion")]
    [Undisclosed]
    public sealed class ContingentPromotionVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            return false;
        }
    }
}
