/*
 * Reads one named property from the metadata of a package tied to the current build and returns it
 * as text, for scripts as $PackageProperty. The two entry points apply the same build check and
 * share one private lookup. That lookup opens its own data context, takes the first matching
 * package row, builds a PackageInfo from it and reads the property from its AllProperties map.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("PackageProperty")]
    [Description("Gets a value from the metadata of a package. The property is from the version of the package associated with the current build.")]
    [Tag("packages")]
    public sealed class PackagePropertyVariableFunction : ScalarVariableFunction, IAsyncVariableFunction
    {
        [ScriptAlias("packageName")]
        [VariableFunctionParameter(0)]
        public string PackageName { get; set; }
        [ScriptAlias("packageProperty")]
        [VariableFunctionParameter(1)]
        public string PackageProperty { get; set; }
        [ScriptAlias("sourceName")]
        [VariableFunctionParameter(2, Optional = true)]
        public string SourceName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext || stdContext.BuildId == null)
                throw new NotSupportedException("This function can only be used in a context where where a build is available.");

            return this.EvaluateScalarAsync(stdContext).GetAwaiter().GetResult();
        }

        public async ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext || stdContext.BuildId == null)
                throw new NotSupportedException("This function can only be used in a context where where a build is available.");

            return await EvaluateScalarAsync(stdContext);
        }

        private async Task<string> EvaluateScalarAsync(IBuildMasterContext bmContext)
        {
            // The context is disposed only when the method returns, so it stays open across both
            // the package query and PackageInfo.CreateAsync, which is handed the same instance.
            using var db = new DB.Context();

            var packageLatestVersion = (await db.Packages_GetPackagesAsync(bmContext.BuildId, this.PackageName, AH.NullIf(this.SourceName, string.Empty))).FirstOrDefault();
            if (packageLatestVersion == null)
                return string.Empty;

            var packageInfo = await PackageInfo.CreateAsync(packageLatestVersion, db);
            // A property name missing from the map yields an empty string, as does a key whose
            // value is null; any other value is converted with ToString.
            if (packageInfo.Package.AllProperties.TryGetValue(this.PackageProperty, out object propertyValue))
            {
                return propertyValue?.ToString() ?? string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
