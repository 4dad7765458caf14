/*
 * Extracts everything after the second dot of a release number, reusing the regex declared on
 * MajorVersionNumberVariableFunction. The release number comes from the optional argument or the
 * context's release number.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Release
{
    [Undisclosed]
    [ScriptAlias("RevisionNumber")]
    [LegacyAlias("REVISIONVER")]
    public sealed class RevisionNumberVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        [DisplayName("releaseNumber")]
        [Description("The release number to extract the version number from. If not specified, the release number in the current context is used.")]
        public string ReleaseNumber { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IGenericBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of " + nameof(IGenericBuildMasterContext) + " is required for this variable function");

            string releaseNumber = Util.CoalesceStr(this.ReleaseNumber, bmContext.ReleaseNumber);
            var match = MajorVersionNumberVariableFunction.VersionComponentRegex.Match(releaseNumber);
            if (match.Success && match.Groups[3].Success)
                return match.Groups[3].Value;

            return string.Empty;
        }
    }
}
