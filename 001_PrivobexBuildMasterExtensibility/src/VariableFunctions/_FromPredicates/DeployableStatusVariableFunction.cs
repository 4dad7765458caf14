/*
 * Reports how the current deployable is included in the current release, as the name of its
 * inclusion type code. The release is found from the context's application id and release number.
 * Its deployables are then searched for the context's deployable id.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Tables = Privobex.BuildMaster.Data.Tables;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [Undisclosed]
    [ScriptAlias("DeployableStatus")]
    public sealed class DeployableStatusVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (!(context is IGenericBuildMasterContext bmContext))
                throw new NotSupportedException($"An instance of {nameof(IGenericBuildMasterContext)} is required for this variable function");

            var rel = DB.Releases_GetReleaseSlim(bmContext.ApplicationId, bmContext.ReleaseNumber);
            // A missing release skips the deployable query and leaves deployable null. A null
            // DeployableId in the context is compared as 0.
            var deployable = (rel == null) ? null : DB.Releases_GetReleaseDeployables(bmContext.ApplicationId, rel.Release_Id).FirstOrDefault(d => d.Deployable_Id == (bmContext.DeployableId ?? 0));

            return Domains.DeployableInclusionTypes.GetName(deployable?.InclusionType_Code);
        }
    }
}
