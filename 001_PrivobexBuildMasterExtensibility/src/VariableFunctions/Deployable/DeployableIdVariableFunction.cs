/*
 * Returns the id of the deployable row that ReferencedDeployableFunctionBase hands to Evaluate,
 * formatted as a string. Finding that row is left to the base class.
 */
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Deployable
{
    [Undisclosed]
    [ScriptAlias("DeployableId")]
    [LegacyAlias("DEPID")]
    public sealed class DeployableIdVariableFunction : ReferencedDeployableFunctionBase
    {
        protected override string Evaluate(Tables.ReleaseDeployables_Extended deployable)
        {
            return deployable.Deployable_Id.ToString() ?? string.Empty;
        }
    }
}
