/*
 * Returns the version of a package tied to the current build, or one part of that version, for
 * scripts as $PackageVersion. Both entry points check for a build and funnel into one private
 * lookup. Unlike the other package functions, this lookup keeps only rows flagged active before it
 * parses the version text.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.UPack;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("PackageVersion")]
    [Description("Gets the version of the specified package associated with the current build.")]
    [Tag("packages")]
    public sealed class PackageVersionVariableFunction : ScalarVariableFunction, IAsyncVariableFunction
    {
        [ScriptAlias("packageName")]
        [VariableFunctionParameter(0)]
        public string PackageName { get; set; }
        [ScriptAlias("sourceName")]
        [Description("The package source name; defaults to searching all package sources.")]
        [VariableFunctionParameter(2, Optional = true)]
        public string SourceName { get; set; }
        /// <summary>
        /// This parameter has positional index 1 although it is declared after SourceName, so a
        /// positional call reads name, then part, then source.
        /// </summary>
        [ScriptAlias("part")]
        [Description("The version part, one of: 'full' (default), 'stable', 'pre-release', 'build'")]
        [VariableFunctionParameter(1, Optional = true)]
        public string VersionPart { get; set; }

        public async ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext || stdContext.BuildId == null)
                throw new NotSupportedException("This function can only be used in a context where where a build is available.");
            return await EvaluateScalarAsync(stdContext);
        }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext || stdContext.BuildId == null)
                throw new NotSupportedException("This function can only be used in a context where where a build is available.");
            return EvaluateScalarAsync(stdContext).GetAwaiter().GetResult();
        }

        private async Task<string> EvaluateScalarAsync(IBuildMasterContext bmContext)
        {
            // The first row whose Active_Indicator is true is taken and inactive rows are skipped;
            // if no row is active, the result is an empty string.
            var packageLatestVersion = (await DB.Packages_GetPackagesAsync(bmContext.BuildId, this.PackageName, AH.NullIf(this.SourceName, string.Empty))).FirstOrDefault(p => (bool)p.Active_Indicator);

            if (packageLatestVersion == null)
                return string.Empty;

            var version = UniversalPackageVersion.Parse(packageLatestVersion.Version_Text);
            // The part name is lower-cased, so "Stable" matches "stable", and any value not
            // listed, a misspelling included, falls through to the full version. For a version
            // with Major 1, Minor 2 and Patch 3, "stable" rebuilds it from those three numbers
            // alone, leaving out any pre-release and build labels.
            return AH.CoalesceString(this.VersionPart, "full").ToLowerInvariant() switch
            {
                "build" => version.Build,
                "pre-release" => version.Prerelease,
                "stable" => new UniversalPackageVersion(version.Major, version.Minor, version.Patch).ToString(),
                _ => version.ToString(),
            };
        }
    }
}
