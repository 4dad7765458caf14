/*
 * Creates a release with a given number and pipeline in one application, chosen by ID or by name,
 * or, when neither is set, in every application that depends on the one the action runs in.
 * Execute picks the target applications and passes each to CreateRelease. CreateRelease skips
 * applications that already have the release, finds the pipeline named by Workflow, creates the
 * release with default deployables, then writes release-scoped variables. FailIfCannotCreate
 * decides whether problems are logged as errors or warnings, and whether the loop over dependents
 * stops at the first failure. Saved actions that still carry OtherApplicationId are mapped onto
 * ApplicationId when deserialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Agents;
using Privobex.BuildMaster.Agents.OperationExecution;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Filters;
using Privobex.BuildMaster.Extensibility.Agents.Filters;
using Privobex.BuildMaster.Extensibility.Containers;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    [DisplayName("Create New Release")]
    [Description("Creates a new Release for another Application.")]
    [CustomEditor(typeof(CreateNewReleaseActionEditor))]
    [Tag("buildmaster")]
    [Tag("releases")]
    public sealed class CreateNewReleaseAction : ActionBase, IMissingPersistentPropertyHandler
    {
        [Persistent]
        public int? ApplicationId { get; set; }
        [Persistent]
        public string ApplicationName { get; set; }
        [Persistent(CustomSerializer = typeof(VariableListArgumentConverter))]
        [CustomVariableReplacer(typeof(VariableListArgumentConverter))]
        public IDictionary<string, string> Variables { get; set; }
        [Persistent]
        public bool FailIfCannotCreate { get; set; }
        [Persistent]
        public string ReleaseNumber { get; set; }
        [Persistent]
        public string ReleaseName { get; set; }
        [Persistent]
        public string Workflow { get; set; }

        /// <summary>
        /// True only when ApplicationId is null and ApplicationName is null or empty. The editor
        /// produces this state for its "All" mode by leaving both unset.
        /// </summary>
        public bool CreateInAllDependentApplications
        {
            get { return !this.ApplicationId.HasValue && string.IsNullOrEmpty(this.ApplicationName); }
        }

        public override ExtendedRichDescription GetActionDescription()
        {
            // The ApplicationId.Value branch is reached only when the name is empty and the
            // all-dependents mode is off, so the ID has a value there.
            return new ExtendedRichDescription(
                new RichDescription(
                    "Create BuildMaster Release ",
                    new Hilite(this.ReleaseNumber)
                ),
                new RichDescription(
                    "of ",
                    this.CreateInAllDependentApplications ? (object)"all dependent applications" : (string.IsNullOrEmpty(this.ApplicationName) ? (object)new ApplicationHilite(this.ApplicationId.Value) : (object)new Hilite(this.ApplicationName)),
                    " using the ",
                    new Hilite(this.Workflow),
                    " workflow"
                )
            );
        }

        protected override void Execute()
        {
            if (this.CreateInAllDependentApplications)
            {
                // Dependents are looked up for the application the action is running in, not for
                // any configured target.
                var applications = DB.Applications_GetDependentApplications(this.Context.ApplicationId).ToList();
                if (!applications.Any())
                {
                    this.LogWarning("Application has no dependents, cannot create a release.");
                    // Returning here also skips the final completion message.
                    return;
                }

                this.LogInformation("Creating release {0} in {1} dependent applications...", this.ReleaseNumber, applications.Count);
                foreach (var application in applications)
                {
                    // CreateRelease returns false only on a failure while FailIfCannotCreate is
                    // set. The remaining dependents are then skipped and no completion message is
                    // logged.
                    if (!this.CreateRelease(application))
                        return;
                }
            }
            else
            {
                // A non-empty name takes precedence over the ID. A name is matched
                // case-insensitively against all applications, and the first match wins.
                var application = string.IsNullOrEmpty(this.ApplicationName)
                    ? DB.Applications_GetApplication(this.ApplicationId).Applications_Extended.FirstOrDefault()
                    : DB.Applications_GetApplications(null, null).FirstOrDefault(a => a.Application_Name.Equals(this.ApplicationName, StringComparison.OrdinalIgnoreCase));

                if (application == null)
                {
                    if (string.IsNullOrEmpty(this.ApplicationName))
                        this.LogError("The application with the ID {0} could not be found, cannot create a release.", this.ApplicationId);
                    else
                        this.LogError("The application with the name \"{0}\" was not found in the system, cannot create a release.", this.ApplicationName);
                    return;
                }

                this.LogInformation("Creating release in \"{0}\" application...", application.Application_Name);
                // The result is ignored because no further applications follow, so the completion
                // message is logged even after a failure.
                this.CreateRelease(application);
            }

            this.LogInformation("Release creation completed.");
        }

        /// <summary>
        /// Returns every local deployable with no source application or release, plus each imported
        /// deployable pinned to the highest-sequence release of its source application. For
        /// example, source releases with sequences 1, 2 and 3 pin the one with sequence 3. If the
        /// source has no releases, First() throws, and CreateRelease catches this as a creation
        /// failure.
        /// </summary>
        private static IEnumerable<ReleaseDeployable> GetDefaultDeployables(int applicationId)
        {
            // local deployables
            var localDeployables = from d in DB.Applications_GetDeployables(applicationId)
                                   select new ReleaseDeployable(d.Deployable_Id, null, null);
            // imported deployables
            var importedDeployables = from d in DB.Applications_GetImportedDeployables(applicationId)
                                      select new
                                      {
                                          d,
                                          release = (
                                          from r in DB.Releases_GetReleasesSlim(d.ImportedFrom_Application_Id, null, null)
                                          orderby r.Release_Sequence descending
                                          select r.Release_Number).First()
                                      } into a
                                      select new ReleaseDeployable(a.d.Deployable_Id, a.d.ImportedFrom_Application_Id, a.release);

            // ToList runs both queries here, inside CreateRelease's try block.
            return localDeployables.Concat(importedDeployables).ToList();
        }

        /// <summary>
        /// Returns true to let Execute continue with the next application, and false to stop it.
        /// </summary>
        private bool CreateRelease(Data.Tables.Applications_Extended application)
        {
            // An existing release counts as success, and its variables are not touched.
            if (DB.Releases_GetReleaseSlim(application.Application_Id, this.ReleaseNumber) != null)
            {
                this.LogDebug("Release {0} already exists in application \"{1}\".", this.ReleaseNumber, application.Application_Name);
                return true;
            }

            var pipeline = this.GetPipeline(application.Application_Id);
            if (pipeline == null)
            {
                this.LogErrorWarning("Application \"{0}\" does not have a \"{1}\" pipeline.", application.Application_Name, this.Workflow);
                // With FailIfCannotCreate set, this is logged as an error and stops the run.
                // Otherwise it is a warning and the run continues.
                return !this.FailIfCannotCreate;
            }

            this.LogDebug("Creating release {0} of application \"{1}\"...", this.ReleaseNumber, application.Application_Name);

            try
            {
                // The number returned here is only logged. Variables below are scoped by
                // this.ReleaseNumber.
                var releaseNumber = API.Releases.CreateRelease(
                    applicationId: application.Application_Id,
                    pipelineId: pipeline.Pipeline_Id,
                    releaseNumber: this.ReleaseNumber,
                    deployables: GetDefaultDeployables(application.Application_Id),
                    releaseName: this.ReleaseName
                );

                this.LogDebug("Release {0} created in application \"{1}\".", releaseNumber, application.Application_Name);

                if (this.Variables != null)
                {
                    this.LogDebug("Setting release variables...");
                    foreach (var variable in this.Variables)
                    {
                        // Each entry creates or updates a variable definition scoped to this
                        // application and release number, holding the entry's value.
                        DB.Variables_CreateOrUpdateVariableDefinition(
                            variable.Key,
                            null,
                            null,
                            null,
                            null,
                            application.Application_Id,
                            null,
                            this.ReleaseNumber,
                            null,
                            null,
                            null,
                            variable.Value,
                            (YNIndicator)false
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches failures while writing variables, which happen after the
                // release already exists, so a release can be left with only some of its
                // variables.
                this.LogErrorWarning("Unable to create release: " + ex.Message);
                return !this.FailIfCannotCreate;
            }

            return true;
        }

        private Data.Tables.Pipelines GetPipeline(int applicationId)
        {
            // The Workflow text is matched case-insensitively against pipeline names. The first
            // match wins, and null means no pipeline matched.
            return DB.Pipelines_GetPipelines(applicationId).FirstOrDefault(w => w.Pipeline_Name.Equals(this.Workflow, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Failure messages become errors when FailIfCannotCreate is set and warnings otherwise.
        /// This overload takes a plain message and the next one a format string.
        /// </summary>
        private void LogErrorWarning(string message)
        {
            if (this.FailIfCannotCreate)
                this.LogError(message);
            else
                this.LogWarning(message);
        }
        private void LogErrorWarning(string format, params object[] args)
        {
            if (this.FailIfCannotCreate)
                this.LogError(format, args);
            else
                this.LogWarning(format, args);
        }

        /// <summary>
        /// A stored OtherApplicationId is carried into ApplicationId, with -1 turned into null.
        /// With no ApplicationName set, that null selects all dependent applications.
        /// </summary>
        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            if (missingProperties.ContainsKey("OtherApplicationId"))
                this.ApplicationId = AH.ParseInt(missingProperties["OtherApplicationId"]).NullIf(-1);
        }
    }
}
