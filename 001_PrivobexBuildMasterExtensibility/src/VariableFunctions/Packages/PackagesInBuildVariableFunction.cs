/*
 * Lists the packages attached to the current build as script maps, optionally narrowed to one
 * package source. It fetches every package for the build, filters them in memory by source name,
 * and turns each row into a map with Name, Version and PackageSource entries.
 */
using System.Collections;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Packages
{
    [ScriptAlias("PackagesInBuild")]
    [Description(@"Gets a list of packages in the current build. Each returned element is a map: %(Name: SomeName, Version: 1.2.3, PackageSource: SourceName)")]
    [Tag("packages")]
    [Tag("builds")]
    public sealed class PackagesInBuildVariableFunction : VectorVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("packageSource")]
        [Description("Optional name of the package source to filter by.")]
        public string PackageSource { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            if (context is not IBuildMasterContext stdContext || stdContext.BuildId == null)
                throw new NotSupportedException("This function can only be used in a context where where a build is available.");

            // Passing null for both name and source asks for every package of the build. The
            // source filter is applied afterwards and ignores case, and an empty filter keeps
            // every row.
            var packages = DB.Packages_GetPackages(stdContext.BuildId, null, null).Where(
                p => string.IsNullOrEmpty(this.PackageSource) || string.Equals(this.PackageSource, p.PackageSource_Name, StringComparison.OrdinalIgnoreCase)
            );

            // The map's keys compare ignoring case, so Name and name reach the same entry.
            static RuntimeValue getValue(Packages_Extended package) => new(new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = package.Package_Name,
                ["Version"] = package.Version_Text,
                ["PackageSource"] = package.PackageSource_Name,
            });

            // ToList runs the query and the filter once, at evaluation, rather than each time the
            // result is enumerated.
            return packages.Select(getValue).ToList();
        }
    }
}
