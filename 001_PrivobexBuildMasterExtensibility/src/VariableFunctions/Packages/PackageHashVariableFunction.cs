/*
 * Returns the SHA1 hash, as a hex string, of the named package recorded for the current build, for
 * use in scripts as $PackageHash. Both the synchronous and the asynchronous entry points check
 * that the context carries a build, then share one private lookup. The synchronous entry point
 * blocks until that lookup finishes.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("PackageHash")]
    [Description("Gets the hex-encoded SHA1 hash of a package. The hash is from the version of the package associated with the current build.")]
    [Tag("packages")]
    public sealed class PackageHashVariableFunction : ScalarVariableFunction, IAsyncVariableFunction
    {
        [ScriptAlias("packageName")]
        [VariableFunctionParameter(0)]
        public string PackageName { get; set; }
        [ScriptAlias("sourceName")]
        [VariableFunctionParameter(1, Optional = true)]
        public string SourceName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // A context that isn't a BuildMaster context, or one with no build, can't be resolved,
            // so evaluation throws NotSupportedException instead of returning an empty value.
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

        private async Task<string> EvaluateScalarAsync(IBuildMasterContext stdContext)
        {
            // Only the first row returned by Packages_GetPackagesAsync is used, and any further
            // matching rows are ignored.
            var packageLatestVersion = (await DB.Packages_GetPackagesAsync(stdContext.BuildId, this.PackageName, AH.NullIf(this.SourceName, string.Empty))).FirstOrDefault();
            // No matching package and a package without stored hash bytes both produce an empty
            // string, so a script can't tell the two cases apart.
            if (packageLatestVersion?.InitialMetadata_SHA1_Bytes == null)
            {
                return string.Empty;
            }

            // BitConverter gives uppercase hex, two characters per byte (less the dashes), so a SHA1 gives 40
            // characters.
            return BitConverter.ToString(packageLatestVersion.InitialMetadata_SHA1_Bytes).Replace("-", string.Empty);
        }
    }
}
