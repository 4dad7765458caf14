/*
 * Lists the names of the servers currently acquired for a server role, for scripts as
 * $AcquiredServers.
 */
using System.Collections;
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.Operations.Servers;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Servers
{
    [ScriptAlias("AcquiredServers")]
    [Description("list of all of the servers acquired for a specified role")]
    [Tag("servers")]
    public sealed class AcquiredServersVariableFunction : VectorVariableFunction
    {
        [DisplayName("roleName")]
        [Description("The name of the server role.")]
        [VariableFunctionParameter(0)]
        public string Role { get; set; } = null!;

        /// <summary>
        /// GetAcquisitionsForRole is called when the function is evaluated, but Select is lazy, so
        /// each name is projected only as the caller enumerates the result.
        /// </summary>
        protected override IEnumerable EvaluateVector(IVariableFunctionContext context) => ServerPoolManager.GetAcquisitionsForRole(this.Role).Select(s => s.Name);
    }
}
