/*
 * Reacts to a completed build promotion by promoting the same build one more step along its
 * release workflow, but only when the configured filters match. EventOccured first reads the
 * application, build, environment and release from the event. It stops when a set ApplicationId or
 * FromEnvironmentId differs, then looks up the release's workflow to find the environment after
 * the current one. It next checks ToEnvironmentId and any required variable values resolved for
 * that next environment, and only then calls the promote stored procedure. A null or empty setting
 * means that condition is not checked, and ToString describes the same settings in a sentence
 * built from looked-up names.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General
{
    /// <summary>
    /// Edited through AutoPromoteBuildTriggerEditor, and the four persistent properties below are
    /// the whole configuration.
    /// </summary>
    [NotifierProperties("Auto-Promote Build", "Automatically promotes a build to the next environment immediately after a successful promotion to the current environment.")]
    [CustomEditor(typeof(AutoPromoteBuildTriggerEditor))]
    public sealed class AutoPromoteBuildTrigger : NotifierBase, ITrigger
    {
        [Persistent]
        public int? ApplicationId { get; set; }

        [Persistent]
        public int? FromEnvironmentId { get; set; }

        [Persistent]
        public int? ToEnvironmentId { get; set; }

        /// <summary>
        /// Each entry is NAME or NAME=VALUE. NAME alone only requires the variable to exist, while
        /// NAME=VALUE also requires its value to match, ignoring case. Only the first '=' splits,
        /// so "A=B=C" requires A to equal "B=C".
        /// </summary>
        [Persistent]
        public string[] RequiredVariables { get; set; }

        public override sealed void EventOccured(NotificationContext context)
        {
            // The casts assume the details of Build_Promotion_Completed, the only event listed in
            // Events below.
            var applicationId = (int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Application_Id);
            var buildNumber = (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Build_Number);
            var currentEnvId = (int)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Environment_Id);
            var releaseNumber = (string)context.GetDetail(EventTypes.Build_Promotion_Completed.EventDetails.Release_Number);
            
            // A set filter that differs from the event's value ends processing here, and a null
            // filter lets every value through.
            if (this.ApplicationId != null && this.ApplicationId != applicationId)
                return;
            if (this.FromEnvironmentId != null && this.FromEnvironmentId != currentEnvId)
                return;

            // First() throws if no application or release row comes back. The group id is used
            // only to scope the variable lookup further down.
            int? appGroupId = StoredProcs.Applications_GetApplication(applicationId).Execute().Applications_Extended.First().ApplicationGroup_Id;
            int workflowId = StoredProcs.Releases_GetRelease(applicationId, releaseNumber).Execute().Releases_Extended.First().Workflow_Id;
            // The step found for the environment just reached names the next environment. No step,
            // or no next environment, means the build is at the end of its workflow and nothing
            // happens.
            var nextStep = StoredProcs.Workflows_GetWorkflowStep(workflowId, currentEnvId).Execute().WorkflowSteps_Extended.FirstOrDefault();
            if (nextStep == null || nextStep.Next_Environment_Id == null)
                return;

            // This is checked only after the lookup because the target comes from the workflow.
            // The trigger never picks a destination of its own; it can only decline the one the
            // workflow gives.
            if (this.ToEnvironmentId != null && this.ToEnvironmentId != nextStep.Next_Environment_Id)
                return;

            if (this.RequiredVariables != null && this.RequiredVariables.Length > 0)
            {
                // Values are resolved for the next environment, application group, application,
                // release and build. Keys compare ignoring case, and ToDictionary throws if two
                // returned names are equal under that comparison.
                var allVariables = StoredProcs.Variables_GetVariableValues(nextStep.Next_Environment_Id, null, appGroupId, applicationId, null, releaseNumber, buildNumber, null).Execute()
                    .ToDictionary(v => v.Variable_Name, v => v.Value_Text, StringComparer.OrdinalIgnoreCase);

                foreach (var pair in this.RequiredVariables)
                {
                    // For example, "Env=Prod" gives ["Env", "Prod"] and "Env" gives ["Env"].
                    var arr = pair.Split(new[] { '=' }, 2);
                    string requiredValue;
                    // Any missing variable cancels the promotion.
                    if (!allVariables.TryGetValue(arr[0], out requiredValue))
                        return;
                    if (arr.Length > 1 && !string.Equals(arr[1], requiredValue, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            // Promotes to the workflow's next environment at the current UTC time. As the editor's
            // save warning states, with no From/To filter this can repeat and carry a build
            // through every environment.
            StoredProcs.Builds_PromoteBuild(applicationId, releaseNumber, buildNumber, null, DateTime.UtcNow, "N", "N", nextStep.Next_Environment_Id, null, null)
                .ExecuteNonQuery();
        }
        /// <summary>
        /// EventOccured's detail casts depend on this being the only subscribed event.
        /// </summary>
        public override EventType[] Events
        {
            get { return new EventType[] { EventTypes.Build_Promotion_Completed }; }
        }

        /// <summary>
        /// Runs a database query for each set id on every call. A null id reads "(any ...)", and a
        /// set id whose row is not found keeps "(invalid ...)".
        /// </summary>
        public override string ToString()
        {
            string application = "(invalid application)";
            string fromEnvironment = "(invalid environment)";
            string toEnvironment = "(invalid environment)";

            if (this.ApplicationId == null)
                application = "(any application)";
            else
            {
                var appRow = StoredProcs.Applications_GetApplication(this.ApplicationId).ExecuteDataRow();
                if (appRow != null)
                    application = appRow["Application_Name"].ToString();
            }

            if (this.FromEnvironmentId == null)
                fromEnvironment = "(any environment)";
            else
            {
                var envRow = StoredProcs.Environments_GetEnvironment(this.FromEnvironmentId).ExecuteDataRow();
                if (envRow != null)
                    fromEnvironment = envRow["Environment_Name"].ToString();
            }

            if (this.ToEnvironmentId == null)
                toEnvironment = "(any environment)";
            else
            {
                var envRow = StoredProcs.Environments_GetEnvironment(this.ToEnvironmentId).ExecuteDataRow();
                if (envRow != null)
                    toEnvironment = envRow["Environment_Name"].ToString();
            }

            // Example: application "Web", no From filter, To named "Prod", variables ["Env=Prod"]
            // gives "Automatically promote builds in Web from (any environment) to Prod with build
            // variables (Env=Prod)."
            if (this.RequiredVariables == null || this.RequiredVariables.Length == 0)
                return string.Format("Automatically promote builds in {0} from {1} to {2}.", application, fromEnvironment, toEnvironment);
            else
                return string.Format("Automatically promote builds in {0} from {1} to {2} with build variables ({3}).", application, fromEnvironment, toEnvironment, string.Join(", ", this.RequiredVariables));
        }
    }
}
