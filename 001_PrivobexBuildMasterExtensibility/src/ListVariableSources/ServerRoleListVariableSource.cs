/*
 * Supplies the name of every server role in the database as the choices of a list variable, plus a
 * fixed description. One awaited query is projected to role names, with no filtering or
 * configuration.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.VariableTemplates;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ListVariableSources
{
	[DisplayName("Server Roles")]
	[Description("All server roles configured in BuildMaster")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.ServerRolePrivobexListVariableSource,BuildMasterExtensions")]
	[Category("Infrastructure")]
	public sealed class ServerRoleListVariableSource : BuildMasterDynamicListVariableType
	{
		public override async Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			// A deferred projection, so the names are read only when the caller enumerates the
			// result.
			return from r in await DB.ServerRoles_GetServerRolesAsync()
				   select r.ServerRole_Name;
		}

		public override RichDescription GetDescription()
		{
			return new RichDescription("All server roles configured in BuildMaster");
		}
	}
}
