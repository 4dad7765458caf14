/*
 * Defines a build action that writes a value into a variable for the running execution, updating a
 * variable that already exists under that name where it can. Execute first looks for a package
 * (build) variable and then a release variable, and updates either one in place through its own
 * table. If neither exists, it gathers matching variable definitions across environment, release
 * and build scopes and picks one to overwrite, or falls back to SetExecutionVariable. Names are
 * compared without regard to case throughout. Each branch returns as soon as it has written a
 * value, so the order of the checks decides which variable wins.
 */
using System.ComponentModel;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Variables
{
    /// <summary>
    /// Creates or changes a runtime variable.
    /// </summary>
    [DisplayName("Set Variable Value")]
    [Description("Changes the value on an existing variable or creates a runtime variable with the specified value.")]
    [Tag("variables")]
    [CustomEditor(typeof(SetVariableActionEditor))]
    public sealed class SetVariableAction : AgentBasedActionBase
    {
        /// <summary>
        /// Gets or sets the name of the variable.
        /// </summary>
        [Persistent]
        public string VariableName { get; set; }
        /// <summary>
        /// Gets or sets the value of the variable.
        /// </summary>
        [Persistent]
        public string VariableValue { get; set; }

        /// <summary>
        /// Returns a rich description of the operation.
        /// </summary>
        /// <returns>Rich description of the operation.</returns>
        public override ExtendedRichDescription GetActionDescription()
        {
            // The name is shown with a leading $ and the value as stored, so the summary reads
            // like Set $Version = 1.2.
            return new ExtendedRichDescription(
                new RichDescription("Set ", new Hilite("$" + this.VariableName), " = ", new Hilite(this.VariableValue))
            );
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        protected override void Execute()
        {
            this.LogDebug("Setting variable $" + this.VariableName + " to \"" + this.VariableValue + "\"...");

            // These hold the scope of the definition written at the end of the method. Only the
            // single-match and multiple-match branches below fill them in, because every other
            // path returns before that final write.
            int? environmentId = null;
            int? applicationId = null;
            string releaseNumber = null;
            string buildNumber = null;
            int? executionId = null;

            // Both lookups are keyed by the running context. Their environment, application,
            // release and build ids feed the variable searches that follow.
            var execution = DB.Builds_GetExecution(this.Context.ExecutionId);
            var build = DB.Builds_GetBuild(this.Context.ApplicationId, this.Context.ReleaseNumber, this.Context.BuildNumber);

            environmentId = execution.Environment_Id;

            // Three queries are concatenated, so one definition can appear more than once. Any
            // duplicates count toward the decision between one match and several further down.
            // Only the name filter narrows the combined list.
            var variables = DB.Variables_GetVariableDefinitions(environmentId, null, null, null, execution.Application_Id, null, build.Release_Id, build.Build_Id, null)
                .Concat(DB.Variables_GetVariableDefinitions(null, null, null, null, null, null, execution.Release_Id, null, null))
                .Concat(DB.Variables_GetVariableDefinitions(null, null, null, null, null, null, null, build.Build_Id, null))
                .Where(v => v.Variable_Name.Equals(this.VariableName, System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Package variables take precedence over every other kind. A match here is rewritten
            // with its existing value type, sensitivity and evaluation flags kept, and only its
            // value is replaced.
            var buildVariable = DB.Variables_GetPackageVariables(build.Build_Id).FirstOrDefault(v => v.Variable_Name.Equals(this.VariableName, System.StringComparison.OrdinalIgnoreCase));
            if (buildVariable != null)
            {
                this.LogDebug("Build variable found, setting \"" + this.VariableName + "\" to \"" + this.VariableValue + "\"...");

                // The value is stored as UTF-8 bytes, and a null value is written as an empty byte
                // array.
                DB.Variables_CreateOrUpdatePackageVariable(
                    build.Build_Id,
                    buildVariable.Variable_Name,
                    buildVariable.ValueType_Code,
                    PrivobexLib.UTF8Encoding.GetBytes(this.VariableValue ?? ""),
                    buildVariable.Sensitive_Indicator,
                    buildVariable.EvaluateVariables_Indicator
                );

                this.LogInformation("Variable $" + this.VariableName + " value set.");
                return;
            }

            // Release variables are checked only when no package variable matched. They are
            // updated the same way, keeping the flags of the variable that was found.
            var releaseVariable = DB.Variables_GetReleaseVariables(build.Release_Id).FirstOrDefault(v => v.Variable_Name.Equals(this.VariableName, System.StringComparison.OrdinalIgnoreCase));
            if (releaseVariable != null)
            {
                this.LogDebug("Release variable found, setting \"" + this.VariableName + "\" to \"" + this.VariableValue + "\"...");

                DB.Variables_CreateOrUpdateReleaseVariable(
                    build.Release_Id,
                    releaseVariable.Variable_Name,
                    releaseVariable.ValueType_Code,
                    PrivobexLib.UTF8Encoding.GetBytes(this.VariableValue ?? ""),
                    releaseVariable.Sensitive_Indicator,
                    releaseVariable.EvaluateVariables_Indicator
                );

                this.LogInformation("Variable $" + this.VariableName + " value set.");
                return;
            }

            // From here the gathered definitions decide the outcome. No match creates an
            // execution-scoped variable, one match is checked against its scope and status, and
            // several matches are ranked by scope.
            if (variables.Count == 0)
            {
                this.LogDebug("No existing variable found.");

                this.SetExecutionVariable();
                return;
            }
            else if(variables.Count == 1)
            {
                var v = variables[0];
                var scope = v.Scope_Code;

                this.LogDebug("An existing {0}-scoped variable named \"{1}\" was found...", VariableScope.GetName(scope), this.VariableName);

                // Only Release, Build, Promotion and Execution scopes may be overwritten. A match
                // at any other scope is left alone, and an execution variable is created instead.
                if (!new[] { VariableScope.Release, VariableScope.Build, VariableScope.Promotion, VariableScope.Execution }.Contains(scope))
                {
                    this.LogWarning("This variable is out of scope, and thus a new, execution-scoped variable will be created.");
                    this.SetExecutionVariable();
                    return;
                }
                else if (scope == VariableScope.Release && execution.ReleaseStatus_Name != Privobex.BuildMaster.Data.Domains.ReleaseStatus.Active)
                {
                    this.LogWarning("The release status is not Active (variables of non-active releases cannot be modified), and thus a new, execution-scoped variable will be created.");
                    this.SetExecutionVariable();
                    return;
                }
                else if (scope == VariableScope.Build && execution.BuildStatus_Name != Privobex.BuildMaster.Data.Domains.BuildStatus.Active)
                {
                    this.LogWarning("The build status is not Active (variables of non-active builds cannot be modified), and thus a new, execution-scoped variable will be created.");
                    this.SetExecutionVariable();
                    return;
                }
                else if (scope == VariableScope.Promotion && execution.PromotionStatus_Name != PromotionStatus.AwaitingExecution)
                {
                    this.LogWarning("The promotion status is not Awaiting Execution (variables of completed promotions cannot be modified), and thus a new, execution-scoped variable will be created.");
                    this.SetExecutionVariable();
                    return;
                }
                else
                {
                    this.LogWarning("The value of this variable will be updated; this behavior is not supported and is maintained only for compatibility.");

                    // A release-bound or build-bound variable is addressed through the context's
                    // application and release number, and a build-bound one also through the
                    // context's build number. The environment and execution ids come from the
                    // variable itself.
                    environmentId = v.Environment_Id;
                    applicationId = v.Release_Id != null || v.Build_Id != null ? (int?)this.Context.ApplicationId : v.Application_Id;
                    releaseNumber = v.Release_Id != null || v.Build_Id != null ? this.Context.ReleaseNumber : null;
                    buildNumber = v.Build_Id != null ? this.Context.BuildNumber : null;
                    executionId = v.Execution_Id;
                }
            }
            else
            {
                // Each definition is paired with its scope code and display name. The sequence is
                // lazy, so Count, the logging loop and the ordering below each run the projection
                // again.
                var varsPrioritized = variables.Select(v => new { info = v, code = v.Scope_Code }).Select(v => new { info = v.info, code = v.code, name = Privobex.BuildMaster.Data.Domains.VariableScope.GetName(v.code) });

                this.LogDebug("There are {0} existing variables named \"{1}\":", varsPrioritized.Count(), this.VariableName);

                foreach (var v in varsPrioritized)
                {
                    this.LogDebug("{0}-scoped = {1}", v.name, v.info.Value_Text);
                }

                // The scope codes are joined into one string, and each candidate is ranked by
                // where its own code occurs in that string. This gives Release, then Build, then
                // Promotion, then Execution, so with a Release match and an Execution match the
                // Release one is chosen. A code absent from the string yields -1 and sorts first.
                var chosenVar = varsPrioritized.OrderBy(sv => (VariableScope.Release + VariableScope.Build + VariableScope.Promotion + VariableScope.Execution).IndexOf(sv.code)).First();
                var v2 = chosenVar.info;

                this.LogDebug("The value of the {0}-scoped variable will be updated.", chosenVar.name);

                // This branch uses the chosen definition's own release and build numbers, not the
                // context's.
                environmentId = v2.Environment_Id;
                applicationId = v2.Application_Id;
                releaseNumber = v2.Release_Number;
                buildNumber = v2.Build_Number;
                executionId = v2.Execution_Id;
            }

            // The null arguments leave those scope positions unset, so only the values chosen
            // above narrow the definition. The definition is written with promotable set to false.
            DB.Variables_CreateOrUpdateVariableDefinition(
                this.VariableName,
                environmentId,
                null,
                null,
                null,
                applicationId,
                null,
                releaseNumber,
                buildNumber,
                null,
                executionId,
                this.VariableValue,
                promotable: false
            );

            this.LogInformation("Variable $" + this.VariableName + " value set.");
        }

        /// <summary>
        /// Writes the value as a definition scoped only to the current execution id, creating it if
        /// it does not exist. It is used whenever no existing variable may be overwritten.
        /// </summary>
        private void SetExecutionVariable()
        {
            this.LogDebug("Setting execution-scoped variable...");

            DB.Variables_CreateOrUpdateVariableDefinition(
                this.VariableName,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                this.Context.ExecutionId,
                this.VariableValue,
                promotable: false
            );
        }
    }
}
