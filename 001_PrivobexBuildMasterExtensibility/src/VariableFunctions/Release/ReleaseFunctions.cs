/*
 * Script functions about releases. Two return lists: the releases that import from the current
 * release, and the deployables in a release. Three return single values: the previous deployed
 * release number, a release's name, and one part of a release number. Each function requires an
 * IBuildMasterContext and takes the application and release from its parameters or from the
 * context. The single-value lookups give an empty string or null rather than an error when
 * something can't be resolved, while DependentReleases throws when the named application is
 * unknown or is the current one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Release
{
    [Tag("deployables")]
    [ScriptAlias("DependentReleases")]
    [Description("list of active or deployed releases from the specified application with at least one deployable imported from the current release of the current application")]
    public sealed class DependentReleasesVariableFunction : VectorVariableFunction
    {
        [ScriptAlias("appName")]
        [VariableFunctionParameter(0)]
        [Description("The name of the application that references the current application.")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Collects release numbers of the named application whose deployables import the current
        /// application's current release.
        /// </summary>
        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            var results = new List<string>();

            // The context object is disposed once every release has been checked.
            using (var db = new DB.Context())
            {
                // The name is matched against the cached application list, ignoring case.
                var app = ApplicationCache.GetApplications(true).ToList().FirstOrDefault(a => string.Equals(a.Application_Name, this.ApplicationName, StringComparison.OrdinalIgnoreCase));
                if (app == null)
                    throw new InvalidOperationException("The specified application (" + this.ApplicationName + ") was not found.");

                // The named application must differ from the application in context.
                if (app.Application_Id == bmContext.ApplicationId)
                    throw new InvalidOperationException("Cannot retrieve dependent releases of application with respect to itself.");

                // Cancelled releases are skipped by an exact, case-sensitive status name, and
                // every other status is searched; ToList materialises the releases before the
                // per-release deployable lookups run on the same context.
                foreach (var release in db.Releases_GetReleasesSlim(applicationId: app.Application_Id).Where(r => r.ReleaseStatus_Name != "Cancelled").ToList())
                {
                    // A release counts when any of its deployables references both the current
                    // application and the current release. For example, running in Core release
                    // 2.1, release 3.0 of the named application that imports Core 2.1 adds "3.0".
                    if (db.Releases_GetReleaseDeployables(release.Application_Id, release.Release_Id).Any(r => r.Referenced_Application_Id == bmContext.ApplicationId && r.Referenced_Release_Id == bmContext.ReleaseId))
                        results.Add(release.Release_Number);
                }
            }

            return results;
        }
    }

    [Tag("deployables")]
    [ScriptAlias("DeployablesInRelease")]
    [Description("list of deployables included in the specified release, or the current release in context")]
    public sealed class DeployablesInReleaseVariableFunction : VectorVariableFunction
    {
        [ScriptAlias("appName")]
        [VariableFunctionParameter(0, Optional = true)]
        [Description("The name or ID of the application, or the current application in context if not specified.")]
        public string Application { get; set; }

        [ScriptAlias("releaseNum")]
        [VariableFunctionParameter(1, Optional = true)]
        [Description("The release number, or the current release number in context if not specified.")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// The default is true both in the metadata and in the initializer, so leaving the argument
        /// out includes imported deployables.
        /// </summary>
        [ScriptAlias("includeImported")]
        [VariableFunctionParameter(2, Optional = true)]
        [DefaultValue(true)]
        [Description("A boolean indicating whether imported deployables should be included.")]
        public bool IncludeImported { get; set; } = true;

        /// <summary>
        /// Resolves the application, then the release by number or from context, and returns
        /// display names of that release's deployables.
        /// </summary>
        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            int applicationId = FindApplication(bmContext);

            var origRelease = !string.IsNullOrEmpty(this.ReleaseNumber)
                ? DB.Releases_GetReleaseSlim(applicationId, this.ReleaseNumber)
                : DB.Releases_GetReleaseSlimById(bmContext.ReleaseId);
            // A release that can't be found gives an empty array, so the function returns an empty
            // list rather than failing.
            var deployables = origRelease != null ? DB.Releases_GetReleaseDeployables(applicationId: applicationId, releaseId: origRelease.Release_Id) : new ReleaseDeployables_Extended[0];

            // With IncludeImported false, only deployables with no referenced application, or that
            // reference the resolved application itself, are kept; each kept name is boxed as
            // object for the list.
            return deployables.Where(d => this.IncludeImported || d.Referenced_Application_Id == null || d.Referenced_Application_Id == applicationId).Select(d => (object)FormatDeployableName(d)).ToList();
        }

        /// <summary>
        /// Turns the Application parameter into an ID. An empty value uses the context's
        /// application, a non-null ParseInt result is used directly as the ID, and anything else is
        /// looked up by name in ApplicationCache.
        /// </summary>
        private int FindApplication(IBuildMasterContext context)
        {
            // ApplicationId.Value requires an application in context when no parameter is given.
            if (string.IsNullOrEmpty(this.Application))
                return context.ApplicationId.Value;

            int? applicationId = AH.ParseInt(this.Application);
            if (applicationId != null)
                return applicationId.Value;

            return ApplicationCache.GetApplication(this.Application).Application_Id;
        }
        private object FormatDeployableName(ReleaseDeployables_Extended d)
        {
            // Local deployables, and those that reference their own application, are shown by bare
            // name. Imported ones get a prefix: Deployable_Name "Web" from application "Core"
            // becomes "Core::Web", the same form the depName parameters accept.
            if (d.Referenced_Application_Id == null || d.Referenced_Application_Id == d.Application_Id)
                return d.Deployable_Name;

            return d.Referenced_Application_Name + "::" + d.Deployable_Name;
        }
    }

    [Tag("releases")]
    [ScriptAlias("PreviousReleaseNumber")]
    [Description("release number of the last deployed release, relative to the specified or current release")]
    public sealed class PreviousReleaseNumberVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Finds the deployed release that comes immediately before the given release in sequence
        /// order.
        /// </summary>
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var executionContext = context as IBuildMasterContext;
            if (executionContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            var specifiedReleaseNumber = AH.CoalesceString(this.ReleaseNumber, DB.Releases_GetReleaseSlimById(executionContext.ReleaseId)?.Release_Number);
            if (string.IsNullOrEmpty(specifiedReleaseNumber))
                return string.Empty;

            var appId = executionContext.ApplicationId;
            // A given ApplicationName replaces the context's application; an unknown name leaves
            // appId null and the result empty.
            if (!string.IsNullOrEmpty(this.ApplicationName))
                appId = ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id;
            if (appId == null)
                return string.Empty;

            // The given release has to exist, because its sequence is the upper bound for the
            // search.
            var release = DB.Releases_GetReleaseSlim(appId, specifiedReleaseNumber);
            if (release == null)
                return string.Empty;

            // Among deployed releases with a lower sequence, the highest wins. With deployed
            // sequences 3, 5 and 8 and a given release at 7, the release at 5 is returned; if none
            // is lower, the result is null.
            return DB.Releases_GetReleasesSlim(appId, "Deployed")
                .Where(r => r.Release_Sequence < release.Release_Sequence)
                .OrderByDescending(r => r.Release_Sequence)
                .FirstOrDefault()?.Release_Number;
        }
    }

    [Tag("releases")]
    [ScriptAlias("ReleaseName")]
    [Description("name of the current or specified release")]
    public sealed class ReleaseNameVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var executionContext = context as IBuildMasterContext;
            if (executionContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            // The release number and application are resolved the same way as in
            // PreviousReleaseNumber.
            var specifiedReleaseNumber = AH.CoalesceString(this.ReleaseNumber, DB.Releases_GetReleaseSlimById(executionContext.ReleaseId)?.Release_Number);
            if (string.IsNullOrEmpty(specifiedReleaseNumber))
                return string.Empty;

            var appId = executionContext.ApplicationId;
            if (!string.IsNullOrEmpty(this.ApplicationName))
                appId = ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id;
            if (appId == null)
                return string.Empty;

            // An unknown release number gives null rather than an empty string.
            return DB.Releases_GetReleaseSlim(appId, specifiedReleaseNumber)?.Release_Name;
        }
    }

    [Tag("releases")]
    [ScriptAlias("ReleaseNumberPart")]
    [Description("a part (major, minor, build, revision) of the current or specified release number")]
    public sealed class ReleaseNumberPartVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// Regex pattern for matching a version
        /// </summary>
        internal static readonly LazyRegex VersionComponentRegex = new LazyRegex(@"^(?<1>[^\.]+)(\.(?<2>[^\.]+)(\.(?<3>[^\.]+)(\.(?<4>.+))?)?)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        [VariableFunctionParameter(0)]
        [Description("Must be \"major\" or \"1\", \"minor\" or \"2\", \"build\" or \"3\" , \"revision\" or \"4\"")]
        public string Part { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        public string ReleaseNumber { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var executionContext = context as IBuildMasterContext;
            if (executionContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            var releaseNumber = AH.CoalesceString(this.ReleaseNumber, DB.Releases_GetReleaseSlimById(executionContext.ReleaseId)?.Release_Number);
            // Accepts one part or more: "2" matches with only part 1, "2.1" fills parts 1 and 2,
            // "2.1.5" fills parts 1 to 3, and "2.1.5.7.9" puts "7.9" in part 4.
            var parsed = VersionComponentRegex.Match(releaseNumber);
            if (!parsed.Success)
                return string.Empty;

            // A numeric Part is used directly as the group index, so "0" returns the whole release
            // number as group 0. Otherwise only the exact lowercase names are mapped, because
            // string.Equals here is case-sensitive.
            int? numberIndex = AH.ParseInt(this.Part);
            if (numberIndex == null)
            {
                if (string.Equals(this.Part, "major"))
                    numberIndex = 1;
                else if (string.Equals(this.Part, "minor"))
                    numberIndex = 2;
                else if (string.Equals(this.Part, "build"))
                    numberIndex = 3;
                else if (string.Equals(this.Part, "revision"))
                    numberIndex = 4;
            }

            // A part beyond those present fails. For "2.1", Part "build" maps to group 3, which
            // did not match, so the result is empty; for "2.1.5" the same part returns "5".
            if (numberIndex == null || !parsed.Groups[numberIndex.Value].Success)
                return string.Empty;

            return parsed.Groups[numberIndex.Value].Value;
        }
    }
}
