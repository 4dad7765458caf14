/*
 * Returns, as a string, the referenced application id of the deployable row that
 * ReferencedDeployableFunctionBase passes to Evaluate.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.Application;
using Privobex.BuildMaster.Web;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Deployable
{
    [Undisclosed]
    [ScriptAlias("ReferencedApplicationId")]
    [LegacyAlias("REFAPPID")]
    public sealed class ReferencedApplicationIdVariableFunction : ReferencedDeployableFunctionBase
    {
        protected override string Evaluate(ReleaseDeployables_Extended deployable)
        {
            // A deployable with no referenced application yields null here, not an empty string.
            return deployable.Referenced_Application_Id?.ToString();
        }
    }
}
