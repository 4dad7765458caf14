/*
 * Offers every application group name as a list variable choice. The database call runs
 * synchronously before the method returns and is wrapped in an already completed task, while the
 * projection to names stays deferred.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
	[DisplayName("Application Groups")]
	[Description("Application groups configured in BuildMaster")]
	[Category("Applications")]
	public sealed class ApplicationGroupListVariableType : BuildMasterDynamicListVariableType
	{
		public override Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			return Task.FromResult(
				from a in DB.ApplicationGroups_GetApplicationGroups()
				select a.ApplicationGroup_Name
			);
		}

		public override RichDescription GetDescription()
		{
			return new RichDescription("Application groups.");
		}
	}
}
