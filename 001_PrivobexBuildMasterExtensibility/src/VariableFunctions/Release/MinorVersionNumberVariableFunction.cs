/*
 * Extracts the second dot-separated component of a release number, using the regex declared on
 * MajorVersionNumberVariableFunction. The release number comes from the optional argument or the
 * context. The context type is checked before anything else.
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
    [ScriptAlias("MinorVersionNumber")]
    [LegacyAlias("MINORVER")]
    public sealed class MinorVersionNumberVariableFunction : ScalarVariableFunction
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

            // The argument comes first, ahead of the context's release number.
            string releaseNumber = AH.CoalesceString(this.ReleaseNumber, bmContext.ReleaseNumber);
            var match = MajorVersionNumberVariableFunction.VersionComponentRegex.Match(releaseNumber);
            // Group 2 exists only when a dot is followed by a non-empty, dot-free part. So 1.2.3
            // gives 2, 1.2 gives 2, and 1 gives an empty string.
            if (match.Success && match.Groups[2].Success)
                return match.Groups[2].Value;

            return string.Empty;
        }
    }
}
