/*
 * Reads one named variable defined on a build and returns its value. It first resolves the
 * application, by name or from the context. It then takes the release and build numbers from the
 * parameters or the context through AH.CoalesceString and loads the build row. Finally it searches
 * that build's variables by name and wraps the match in BuildMasterVariable to produce the
 * RuntimeValue. Unlike the scalar functions beside it, a missing application, release, build or
 * variable throws an argument exception instead of returning an empty value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Variables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [ScriptAlias("BuildVariable")]
    [ScriptAlias("PackageVariable", Obsolete = true)]
    [Description("Gets the value of a variable defined on a build.")]
    [Tag("packages")]
    [Tag("variables")]
    public sealed class PackageVariableVariableFunction : VariableFunction
    {
        [VariableFunctionParameter(0)]
        public string VariableName { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        public string PackageNumber { get; set; }

        [VariableFunctionParameter(2, Optional = true)]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(3, Optional = true)]
        public string ApplicationName { get; set; }

        public override RuntimeValue Evaluate(IVariableFunctionContext context)
        {
            // The cast can yield null, and the ?. accesses below allow for that. The function can
            // therefore still run outside a BuildMaster context when application, release and
            // build are all passed explicitly.
            var bmContext = context as IGenericBuildMasterContext;
            var applicationId = string.IsNullOrEmpty(this.ApplicationName)
                ? bmContext?.ApplicationId 
                : DB.Applications_GetApplications(null, null).FirstOrDefault(a => string.Equals(this.ApplicationName, a.Application_Name, StringComparison.OrdinalIgnoreCase))?.Application_Id;

            // The same exception covers both an application name that matches nothing and a
            // context that supplies no application.
            if (applicationId == null)
                throw new VariableFunctionArgumentException("No such application: " + this.ApplicationName, nameof(this.ApplicationName));

            var release = AH.CoalesceString(this.ReleaseNumber, bmContext?.ReleaseNumber);
            if (string.IsNullOrEmpty(release))
                throw new VariableFunctionArgumentMissingException(nameof(this.ReleaseNumber));

            var build = AH.CoalesceString(this.PackageNumber, bmContext?.BuildNumber);
            if (string.IsNullOrEmpty(build))
                throw new VariableFunctionArgumentMissingException(nameof(this.PackageNumber));

            var row = DB.Builds_GetBuildSlim(applicationId, release, build);
            if (row == null)
                throw new VariableFunctionArgumentException("No such build: " + release + " (Build " + build + ")", nameof(this.PackageNumber));

            // Variable names are matched case-insensitively. If several names differ only by case,
            // the first one returned wins.
            var variable = DB.Variables_GetPackageVariables(row.Build_Id).FirstOrDefault(v => string.Equals(this.VariableName, v.Variable_Name, StringComparison.OrdinalIgnoreCase));
            if (variable == null)
                throw new VariableFunctionArgumentException("No such variable: " + this.VariableName, nameof(this.VariableName));

            var bmVar = new BuildMasterVariable(variable);
            return bmVar.Value;
        }
    }
}
