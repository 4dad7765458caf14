/*
 * Supplies the name of every environment in the database as the choices of a list variable, plus a
 * fixed description. Enumeration awaits one environment query and projects each row to its name,
 * with no filter or configuration involved.
 */
using System;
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
	[DisplayName("Environments")]
	[Description("All environments configured in BuildMaster")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.EnvironmentPrivobexListVariableSource,BuildMasterExtensions")]
	[Category("Infrastructure")]
	public sealed class EnvironmentListVariableSource : BuildMasterDynamicListVariableType
	{
		public override async Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			// The projection is a deferred LINQ query, so names are read when the caller
			// enumerates, in the order the query returns the rows.
			return from e in await DB.Environments_GetEnvironmentsAsync()
				   select e.Environment_Name;
		}

		public override RichDescription GetDescription()
		{
			return new RichDescription("All environments configured in BuildMaster");
		}
	}
}
