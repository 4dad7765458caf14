/*
 * Empty common base for the dynamic list variable types here; adds no members.
 */
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
	public abstract class BuildMasterDynamicListVariableType : DynamicListVariableType
	{
	}
}
