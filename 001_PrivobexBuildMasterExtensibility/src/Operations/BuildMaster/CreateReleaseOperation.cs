/*
 * Creates a release in another application, found by name, unless a release with the given number
 * already exists there. Execute works in two database sessions. In the first it checks the
 * application, an existing release number and the pipeline, gathers the default deployables and,
 * when one is named, loads a release template. Any failed check logs and returns before anything
 * is created. The release API is called after that session closes, and a second session then
 * stores the given variables on the new release. ExecuteAsync runs all of this synchronously and
 * returns an already completed task.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Context = Privobex.BuildMaster.Data.DB.Context;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    [ScriptAlias("Create-Release")]
    [DisplayName("Create Release")]
    [Description("Creates a release in another application.")]
    [Example(@"Create-Release
(
    Application: Hdars.Packager,
    ReleaseNumber: $ReleaseNumber,
    Pipeline: AutoCreate,
    ReleaseTemplate: TemplateName,
    Variables: %(TargetServer: Tst001, ReleaseType: $ReleaseType)
);")]
    [Tag("buildmaster")]
    [Tag("releases")]
    public sealed class CreateReleaseOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Application")]
        [DisplayName("In application")]
        [SuggestableValue(typeof(ApplicationNameSuggestionProvider))]
        public string ApplicationName { get; set; }

        [DisplayName("Release number")]
        [ScriptAlias("ReleaseNumber")]
        [PlaceholderText("Auto-increment")]
        public string ReleaseNumber { get; set; }

        [Required]
        [ScriptAlias("Pipeline")]
        [DisplayName("Pipeline name")]
        [SuggestableValue(typeof(PipelineNameSuggestionProvider))]
        public string PipelineName { get; set; }

        [ScriptAlias("ReleaseName")]
        [DisplayName("Release name")]
        public string ReleaseName { get; set; }

        [ScriptAlias("ReleaseTemplate")]
        [DisplayName("Release template")]
        public string ReleaseTemplate { get; set; }

        [ScriptAlias("Variables")]
        [DisplayName("Variables")]
        [FieldEditMode(FieldEditMode.Multiline)]
        [PlaceholderText("%(var1: 1000, var2: $GarvoliaFsServer, ...)")]
        public IDictionary<string, RuntimeValue> Variables { get; set; }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.Execute(context);
            return Complete;
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // The release number is read from the raw configuration, while the application and
            // pipeline names come from the bound properties.
            return new ExtendedRichDescription(
                new RichDescription("Create Release ", new Hilite((string)config["ReleaseNumber"])),
                new RichDescription("of ", new Hilite(this.ApplicationName), " using the ", new Hilite(this.PipelineName), " pipeline")
            );
        }

        private void Execute(IOperationExecutionContext context)
        {
            // These are assigned only on the path that reaches the API call, since every earlier
            // exit returns; the template stays null when none is named.
            ReleaseTemplate releaseTemplate = null;
            ApplicationId applicationId;
            IEnumerable<ReleaseDeployable> deployables;

            using (var db = new Context())
            {
                var app = ApplicationCache.GetApplication(this.ApplicationName);

                if (app == null)
                {
                    this.LogError("Application \"" + this.ApplicationName + "\" was not found; cannot create release.");
                    return;
                }

                // A release that already exists counts as done: it is logged as information, and
                // no release is created and no variables are set.
                if (db.Releases_GetReleaseSlim(app.Application_Id, this.ReleaseNumber) != null)
                {
                    this.LogInformation($"Release {this.ReleaseNumber} already exists in application {this.ApplicationName}.");
                    return;
                }

                var pipeline = PipelineCache.GetPipeline(app.Application_Id, this.PipelineName);
                // A pipeline whose Exists is false stops the operation before any release is
                // created.
                if (!pipeline.Exists)
                {
                    this.LogError($"Pipeline \"{this.PipelineName}\" not found in application {this.ApplicationName} or as a global pipeline.");
                    return;
                }

                applicationId = new ApplicationId(app.Application_Id, app.Application_Name);
                // The deployables are read here, inside the first session, because the same
                // context is passed to the queries.
                deployables = GetDefaultDeployables(app.Application_Id, db);

                if (!string.IsNullOrEmpty(this.ReleaseTemplate))
                {
                    var result = Applications.ReleaseTemplate.LoadFromRaft(applicationId, this.ReleaseTemplate);
                    // An invalid template stops the operation with the error text from the load
                    // result, so no release is created.
                    if (!result.Valid)
                    {
                        this.LogError(result.Error);
                        return;
                    }

                    releaseTemplate = result.ReleaseTemplate;
                }
            }

            // This runs outside the first using block, so the lookup session is already disposed;
            // the returned number is the one used from here on.
            var releaseNumber = API.Releases.CreateRelease(
                applicationId: applicationId.Id,
                pipelineName: this.PipelineName,
                releaseNumber: this.ReleaseNumber,
                releaseName: AH.NullIf(this.ReleaseName, string.Empty),
                deployables: deployables,
                releaseTemplate: releaseTemplate
            );

            this.LogInformation($"Release {releaseNumber} created in application {this.ApplicationName}.");

            if (this.Variables != null)
            {
                this.LogDebug("Setting release variables...");

                using (var db = new Context())
                {
                    // The new release is looked up by the returned number rather than by
                    // ReleaseNumber, because ReleaseNumber may have been left blank.
                    var release = db.Releases_GetReleaseSlim(applicationId.Id, releaseNumber);

                    foreach (var v in this.Variables)
                    {
                        this.LogDebug($"Setting {v.Key}={v.Value}...");

                        // Each variable is stored under its key with kind "S" and the UTF-8 bytes
                        // of its string value; a null string value is stored as an empty byte
                        // array.
                        db.Variables_CreateOrUpdateReleaseVariable(
                            release.Release_Id,
                            v.Key,
                            "S",
                            PrivobexLib.UTF8Encoding.GetBytes(v.Value.AsString() ?? string.Empty),
                            false,
                            false
                        );
                    }
                }
            }
        }

        /// <summary>
        /// The list holds the application's own deployables, with no source application or release,
        /// followed by each imported deployable paired with the release number that has the highest
        /// Release_Sequence in its source application; for example, source releases "1.2" at
        /// sequence 3 and "2.0" at sequence 5 give "2.0". First throws if a source application has
        /// no releases. The imported list is read in full before the per-item release queries run.
        /// </summary>
        private static List<ReleaseDeployable> GetDefaultDeployables(int applicationId, Context db) =>
            db.Applications_GetDeployables(applicationId)
                .Select(d => new ReleaseDeployable(d.Deployable_Id, null, null))
                .Concat(
                    db.Applications_GetImportedDeployables(applicationId)
                        .ToList()
                        .Select(d => new
                        {
                            d,
                            release = db.Releases_GetReleasesSlim(d.ImportedFrom_Application_Id)
                                .OrderByDescending(r => r.Release_Sequence).Select(r => r.Release_Number).First()
                        })
                        .Select(a => new ReleaseDeployable(a.d.Deployable_Id, a.d.ImportedFrom_Application_Id, a.release))
                )
                .ToList();
    }
}
