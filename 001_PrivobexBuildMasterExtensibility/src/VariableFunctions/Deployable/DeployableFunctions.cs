/*
 * Script variable functions that each read one field from a release deployable row, all built on
 * one base class that chooses the row. ReferencedDeployableFunctionBase.EvaluateScalar resolves a
 * release number and a deployable, either from an optional App::Name parameter parsed through
 * DepName or from the deployable ID in context. It then walks the current application's release
 * deployables and passes the first row that matches both to the subclass's Evaluate override. Each
 * sealed subclass only maps that row to a string, and a failed lookup along the way gives an empty
 * string instead of an error.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Deployable
{
    [Tag("deployables")]
    [ScriptAlias("DeployableName")]
    [Description("name of the current deployable in context")]
    public sealed class DeployableNameVariableFunction : ReferencedDeployableFunctionBase
    {
        /// <summary>
        /// An unnamed deployable comes back as an empty string, not null.
        /// </summary>
        protected override string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable) => deployable.Deployable_Name ?? string.Empty;
    }

    [Tag("deployables")]
    [ScriptAlias("ReferencedApplicationName")]
    [Description("application name referenced by the current or specified deployable")]
    public sealed class ReferencedApplicationNameVariableFunction : ReferencedDeployableFunctionBase
    {
        /// <summary>
        /// When the deployable references no application, the null-conditional gives null rather
        /// than an empty string.
        /// </summary>
        protected override string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable) => deployable.Referenced_Application_Name?.ToString();
    }

    [Tag("deployables")]
    [ScriptAlias("ReferencedPackageNumber", Obsolete = true)]
    [ScriptAlias("ReferencedBuildNumber")]
    [Description("build number referenced by the current or specified deployable")]
    public sealed class ReferencedBuildNumberVariableFunction : ReferencedDeployableFunctionBase
    {
        /// <summary>
        /// Position 2 comes after the base class's depName (0) and releaseNum (1) parameters, so
        /// this option is the third positional argument.
        /// </summary>
        [VariableFunctionParameter(2, Optional = true)]
        [Description("Must be \"furthest\" or \"latest\"; the default is \"latest\".")]
        [DisplayName]
        [ScriptAlias("furthestOrLatest")]
        public string FurthestOrLatest { get; set; }

        protected override string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable)
        {
            // The referenced release can only be looked up with both a referenced application ID
            // and a release number; a deployable that is not imported falls through to the empty
            // string below.
            if (deployable.Referenced_Application_Id != null && !string.IsNullOrEmpty(deployable.Referenced_Release_Number))
            {
                // Only the first row of the extended release result is used; if there is none, the
                // null-conditionals below return null.
                var referencedReleaseSlim = DB.Releases_GetRelease(deployable.Referenced_Application_Id, deployable.Referenced_Release_Number).Releases_Extended.FirstOrDefault();

                // The comparison ignores case, so "Latest" and "FURTHEST" are both accepted.
                if (string.Equals(this.FurthestOrLatest, "latest", StringComparison.OrdinalIgnoreCase))
                {
                    return referencedReleaseSlim?.Latest_Build_Number;
                }
                else if (string.Equals(this.FurthestOrLatest, "furthest", StringComparison.OrdinalIgnoreCase))
                {
                    return referencedReleaseSlim?.Furthest_Build_Number;
                }

                // A null, empty or unrecognised FurthestOrLatest falls back to the latest build
                // number, the same result as "latest".
                return referencedReleaseSlim?.Latest_Build_Number;
            }

            return string.Empty;
        }
    }

    [Tag("deployables")]
    [ScriptAlias("ReferencedReleaseName")]
    [Description("release name of the current deployable in context")]
    public sealed class ReferencedReleaseNameVariableFunction : ReferencedDeployableFunctionBase
    {
        protected override string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable) => deployable.Referenced_Release_Name ?? string.Empty;
    }

    [Tag("deployables")]
    [ScriptAlias("ReferencedReleaseNumber")]
    [Description("release number of the current deployable in context")]
    public sealed class ReferencedReleaseNumberVariableFunction : ReferencedDeployableFunctionBase
    {
        protected override string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable) => deployable.Referenced_Release_Number ?? string.Empty;
    }


    /// <summary>
    /// Holds a deployable name that may be qualified by the application it was imported from,
    /// written as App::Name.
    /// </summary>
    internal sealed class DepName
    {
        public DepName(string typeName, string name)
        {
            // A name is required; only the application part may be absent.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            this.ImportedFromApplicationName = AH.NullIf(typeName, string.Empty);
            this.Name = name;
        }

        public static DepName TryParse(string s)
        {
            // Blank input means no name was given, and the base class then relies on the
            // deployable ID in context instead.
            if (string.IsNullOrWhiteSpace(s)) return null;

            // At most two parts are produced, so only the first "::" splits: "Core::Web::Api"
            // gives application "Core" and name "Web::Api", while "Web" gives one part and no
            // application.
            var parts = s.Trim().Split(new[] { "::" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
                return new DepName(null, parts[0]);
            else
                return new DepName(parts[0], parts[1]);
        }

        public string ImportedFromApplicationName { get; }
        public string Name { get; }
        /// <summary>
        /// FullName rebuilds the App::Name form, or gives just Name when no application was given.
        /// </summary>
        public string FullName => ImportedFromApplicationName == null ? Name : ImportedFromApplicationName + "::" + Name;
    }

    /// <summary>
    /// Base for the deployable functions: it finds the release deployable selected by the
    /// parameters and context, hands it to Evaluate, and returns an empty string whenever nothing
    /// matches.
    /// </summary>
    public abstract class ReferencedDeployableFunctionBase : ScalarVariableFunction
    {
        protected abstract string Evaluate(Data.Tables.ReleaseDeployables_Extended deployable);

        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("depName")]
        [Description("The application-qualified name of the deployable (e.g. AppName::DeployableName); when no application name is specified, the current application in context will be used.")]
        public string DeployableName { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var executionContext = context as IBuildMasterContext;
            if (executionContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            // Without an application in context there is no deployable list to search.
            if (executionContext.ApplicationId == null)
                return string.Empty;

            // The releaseNum parameter and the number of the release in context are both passed to
            // CoalesceString; an empty result means no release can be matched.
            var specifiedReleaseNumber = AH.CoalesceString(this.ReleaseNumber, DB.Releases_GetReleaseSlimById(executionContext.ReleaseId)?.Release_Number);
            if (string.IsNullOrEmpty(specifiedReleaseNumber))
                return string.Empty;

            DepName depName = null;
            if (!string.IsNullOrEmpty(this.DeployableName))
                depName = DepName.TryParse(this.DeployableName);

            // A row can only be picked through either a named deployable or a deployable ID in
            // context.
            if (depName == null && executionContext.DeployableId == null)
                return string.Empty;

            // The second argument is null here; the release is filtered by comparing
            // Release_Number at the end of the loop body.
            foreach (var deployable in DB.Releases_GetReleaseDeployables(executionContext.ApplicationId, null))
            {
                if (depName != null)
                {
                    // An application qualifier must equal the row's referenced application name,
                    // ignoring case. Without a qualifier only the name is compared, so a
                    // deployable of that name imported from any application can match.
                    if (!string.IsNullOrEmpty(depName.ImportedFromApplicationName) && !string.Equals(depName.ImportedFromApplicationName, deployable.Referenced_Application_Name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(depName.Name, deployable.Deployable_Name, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else if (executionContext.DeployableId != null && executionContext.DeployableId > 0 && deployable.Deployable_Id != executionContext.DeployableId)
                {
                    // Rows are filtered by the context's deployable ID only when that ID is
                    // positive; with an ID of 0 or less every row passes, so the first row in the
                    // matching release is used.
                    continue;
                }

                // The first row whose release number equals the resolved one, ignoring case,
                // decides the result; later rows are never examined.
                if (string.Equals(specifiedReleaseNumber, deployable.Release_Number, StringComparison.OrdinalIgnoreCase))
                    return this.Evaluate(deployable);
            }

            return string.Empty;
        }
    }
}
