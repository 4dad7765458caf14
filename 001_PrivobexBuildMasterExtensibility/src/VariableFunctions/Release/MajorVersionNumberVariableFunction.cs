/*
 * Extracts the first dot-separated component of a release number, taken from the optional argument
 * or from the context. Its regex is shared with the minor and revision functions, which read the
 * second and third groups.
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
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Release
{
    [Undisclosed]
    [ScriptAlias("MajorVersionNumber")]
    [LegacyAlias("MAJORVER")]
    public sealed class MajorVersionNumberVariableFunction : ScalarVariableFunction
    {
        internal static readonly LazyRegex VersionComponentRegex = new LazyRegex(@"^(?<1>[^\.]+)(\.(?<2>[^\.]+)(\.(?<3>.+))?)?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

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
            string releaseNumber = Util.CoalesceStr(this.ReleaseNumber, bmContext.ReleaseNumber);
            var match = VersionComponentRegex.Match(releaseNumber);
            if (match.Success && match.Groups[1].Success)
                return match.Groups[1].Value;

            return string.Empty;
        }
    }
}
