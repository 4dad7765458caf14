/*
 * Exposes the build number from the context in scope as a script variable function, limited to
 * release or build-or-release scope.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [ScriptAlias("BuildNumber")]
    [ScriptAlias("PackageNumber")]
    [Description("Returns the build number of the application in the current scope.")]
    [VariableFunctionProperties(LegacyAlias = "BLDNO", Scope = VariableFunctionScope.Release | VariableFunctionScope.BuildOrRelease, Category = "Build")]
    public sealed class BuildNumberVariableFunction : ScalarVariableFunctionBase
    {
        protected override object EvaluateScalar(IGenericBuildMasterContext context)
        {
            // A missing build number gives an empty string, so the function never returns null.
            return context.BuildNumber ?? string.Empty;
        }
    }
}
