/*
 * Defines a script operation that creates or updates a variable on a release or, when a build
 * number is given, on one build of it. ExecuteAsync requires a BuildMaster context and finds the
 * release either from ReleaseNumber within the context application or from the context release.
 * For a build variable it then finds exactly one active build matching BuildNumber. Any failed
 * lookup throws ExecutionFailureException before anything is written; otherwise the value is
 * encoded as a type code and UTF-8 bytes and written with a single database call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    [DisplayName("Set Release Variable")]
    [Description("Creates or updates a variable on a release or build.")]
    [ScriptAlias("Set-ReleaseVariable")]
    [DefaultProperty(nameof(VariableName))]
    [Tag("buildmaster")]
    [Tag("releases")]
    public sealed class SetReleaseVariableOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Variable")]
        [DisplayName("Variable name")]
        public string VariableName { get; set; }
        /// <summary>
        /// Value to store; its runtime type chooses the S, V or M type code.
        /// </summary>
        [Required]
        [ScriptAlias("Value")]
        [DisplayName("Variable value")]
        public RuntimeValue VariableValue { get; set; }

        /// <summary>
        /// Release to target; when this is blank, the release in the execution context is used.
        /// </summary>
        [ScriptAlias("Release")]
        [DisplayName("Release number")]
        [PlaceholderText("$ReleaseNumber")]
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// A non-empty build number turns this into a build variable; the Package alias is still
        /// accepted but marked obsolete.
        /// </summary>
        [ScriptAlias("Build")]
        [ScriptAlias("Package", Obsolete = true)]
        [DisplayName("Build number")]
        [PlaceholderText("none (create as release variable)")]
        public string BuildNumber { get; set; }

        /// <summary>
        /// Picks one of four scope phrases depending on which of ReleaseNumber and BuildNumber are
        /// blank. For example, setting only BuildNumber 5 gives "on build #5 of current release".
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var variableDescription = new RichDescription(
                "Set ",
                new Hilite("$" + (string)config[nameof(VariableName)]),
                " = ",
                new Hilite((string)config[nameof(VariableValue)])
            );

            if (string.IsNullOrEmpty((string)config[nameof(this.ReleaseNumber)]) && string.IsNullOrEmpty((string)config[nameof(this.BuildNumber)]))
                return new ExtendedRichDescription(variableDescription, new RichDescription("on current release"));
            else if (string.IsNullOrEmpty((string)config[nameof(this.BuildNumber)]))
                return new ExtendedRichDescription(variableDescription, new RichDescription("on release ", new Hilite((string)config[nameof(this.ReleaseNumber)])));
            else if (string.IsNullOrEmpty((string)config[nameof(this.ReleaseNumber)]))
                return new ExtendedRichDescription(variableDescription, new RichDescription("on build #", config[nameof(this.BuildNumber)], " of current release"));
            else
                return new ExtendedRichDescription(variableDescription, new RichDescription("on build #", config[nameof(this.BuildNumber)], " of release ", new Hilite((string)config[nameof(this.ReleaseNumber)])));
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this operation");

            // Decides the target for the rest of the method: a build when BuildNumber is set,
            // otherwise a release.
            var isBuildVar = !string.IsNullOrEmpty(this.BuildNumber);

            var db = new Context();
            Releases_Slim release = null;
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
            {
                // A release number only has meaning within an application, so it is looked up by
                // number inside the context application.
                if (bmContext.ApplicationId == null)
                    throw new ExecutionFailureException("Release number cannot be specified if there is no application in context.");

                release = await db.Releases_GetReleaseSlimAsync(bmContext.ApplicationId, this.ReleaseNumber);
                if (release == null)
                    throw new ExecutionFailureException("Release " + this.ReleaseNumber + " not found.");
            }
            else
            {
                // A release variable needs a release from somewhere. A build variable may go on
                // without one, and its build is then searched across the whole application.
                if (!isBuildVar && bmContext.ReleaseId == null)
                    throw new ExecutionFailureException("There is no release in context and ReleaseNumber was not specified.");

                // release stays null when the context has no release, a case that only a build
                // variable reaches.
                if (bmContext.ReleaseId != null)
                    release = await db.Releases_GetReleaseSlimByIdAsync(bmContext.ReleaseId);
            }

            Builds_Extended build;
            if (isBuildVar)
            {
                // Only Active builds are considered: those of the resolved release or, when there
                // is no release, those of the context application.
                IEnumerable<Builds_Extended> builds = release != null
                    ? await db.Builds_GetBuildsForReleaseAsync(release.Release_Id, "Active")
                    : await db.Builds_GetBuildsAsync(bmContext.ApplicationId, null, "Active");

                // Build numbers are matched case-insensitively and a number matching more than one
                // build is rejected, which matters when builds of several releases are searched.
                var matches = builds.Where(b => string.Equals(b.Build_Number, this.BuildNumber, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count > 1)
                    throw new ExecutionFailureException($"Build {this.BuildNumber} matches more than one build; specify ReleaseNumber.");
                // After the count check, this yields the single match or null.
                build = matches.FirstOrDefault();
                if (build == null)
                    throw new ExecutionFailureException($"Build {this.BuildNumber} of release {release?.Release_Name ?? "(none)"} not Active or not found.");
            }
            else
            {
                build = null;
            }

            this.LogInformation($"Setting {this.VariableName} {(isBuildVar ? "build" : "release")} variable...");
            // The build's release name is preferred because release can be null for a build
            // variable; for a release variable build is null, so release's name is used.
            this.LogDebug("Release: " + (build?.Release_Name ?? release.Release_Name));
            this.LogDebug("Build: " + (build?.Build_Number ?? "<null>"));

            string variableType = AH.Switch<RuntimeValueType, string>(this.VariableValue.ValueType)
                .Case(RuntimeValueType.Scalar, "S")
                .Case(RuntimeValueType.Vector, "V")
                .Case(RuntimeValueType.Map, "M")
                .End();

            byte[] valueBytes;
            // The value's processed string form is written to a StringWriter and stored as its
            // UTF-8 bytes.
            using (var writer = new StringWriter())
            {
                ProcessedString.FromRuntimeValue(this.VariableValue).Write(writer);
                valueBytes = Encoding.UTF8.GetBytes(writer.ToString());
            }

            // Build variables are keyed by the matched build's id and release variables by the
            // release id.
            if (isBuildVar)
                db.Variables_CreateOrUpdateBuildVariable(build.Build_Id, this.VariableName, variableType, valueBytes, false, false);
            else
                db.Variables_CreateOrUpdateReleaseVariable(release.Release_Id, this.VariableName, variableType, valueBytes, false, false);

            this.LogInformation("Variable set.");
        }
    }
}
