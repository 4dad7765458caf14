/*
 * Returns the feed type names supplied by ProGetClientExtensions.GetFeedTypes as the list
 * variable's choices, wrapped in an already completed task, with a constant description.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
	[DisplayName("Feed Types")]
	[Description("Feed types available in ProGet")]
	[Category("ProGet")]
	public sealed class ProGetFeedTypeListVariableType : BuildMasterDynamicListVariableType
	{
		public override Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			// The explicit type argument gives the task the type IEnumerable<string>, whatever
			// concrete collection GetFeedTypes returns.
			return Task.FromResult<IEnumerable<string>>(ProGetClientExtensions.GetFeedTypes());
		}

		public override RichDescription GetDescription()
		{
			return new RichDescription("Feed types");
		}
	}
}
