/*
 * Judges the outcome of the actions run so far in the current execution against a chosen
 * Condition, and provides an editor that lists the five conditions as radio buttons. Evaluate
 * reduces the execution's action records to two flags, any failure and any warning, and then maps
 * the configured Condition onto them. The editor uses each Condition's integer value as the radio
 * value and casts it back when building a predicate. Saved data that carries a TrueStatus property
 * instead of TrueCondition is converted when it is deserialized.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests the status of the current execution.
    /// </summary>
    [Serializable]
    [DisplayName("Execution Status")]
    [Description("Tests the status of the current execution.")]
    [CustomEditor(typeof(ExecutionStatusPredicateEditor))]
    public sealed class ExecutionStatusPredicate : PredicateBase, IMissingPersistentPropertyHandler
    {
        /// <summary>
        /// The editor's radio values are these members' integer values, 0 to 4 in declared order.
        /// </summary>
        public enum Condition
        {
            AllSucceeded,
            AnyWarnings,
            AnyWarningsOrErrors,
            AnyErrors,
            NoErrors
        }

        [Persistent]
        public Condition TrueCondition { get; set; }

        public override bool Evaluate(IActionExecutionContext context)
        {
            var execution = DB.Builds_GetExecutionExtended(context.ExecutionId).BuildExecution_ActionGroupActions;
            bool hasWarning = false;
            bool hasError = false;
            // Because of the else-if, a failed action sets only hasError, and its warning
            // indicator is not counted. Example: one failed action flagged with a warning plus one
            // clean action gives hasError true and hasWarning false, so AnyWarnings is false.
            foreach (var a in execution)
            {
                if (a.ExecutionStatus_Name == LegacyExecutionStatus.Failed)
                {
                    hasError = true;
                }
                else if (a.WarningLogEntry_Indicator == YN.Yes)
                {
                    hasWarning = true;
                }

                // Once both flags are set, no later action can change the result, so scanning
                // stops early.
                if (hasWarning && hasError)
                {
                    break;
                }
            }

            switch (this.TrueCondition)
            {
                case Condition.AllSucceeded:
                    // For an empty action list both flags stay false, so AllSucceeded and NoErrors
                    // are true and the other three conditions are false.
                    return !hasWarning && !hasError;

                case Condition.AnyWarnings:
                    return hasWarning;

                case Condition.AnyWarningsOrErrors:
                    return hasWarning || hasError;

                case Condition.AnyErrors:
                    return hasError;

                case Condition.NoErrors:
                    return !hasError;

                // A Condition value outside the five named members evaluates to false.
                default:
                    return false;
            }
        }
        public override string ToString()
        {
            switch (this.TrueCondition)
            {
                case Condition.AllSucceeded:
                    return "All previous actions have succeeded";

                case Condition.AnyWarnings:
                    return "At least one previous action has a warning";

                case Condition.AnyWarningsOrErrors:
                    return "At least one previous action has a warning or has failed";

                case Condition.AnyErrors:
                    return "At least one previous action has failed";

                case Condition.NoErrors:
                    return "No previous actions have failed";

                default:
                    return "Unknown success condition";
            }
        }

        /// <summary>
        /// A stored TrueStatus equal to LegacyExecutionStatus.Succeeded, compared without case,
        /// becomes NoErrors, and any other value becomes AnyErrors. When TrueStatus is absent,
        /// TrueCondition keeps its current value.
        /// </summary>
        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(System.Collections.Generic.IReadOnlyDictionary<string, string> missingProperties)
        {
            if (missingProperties.TryGetValue("TrueStatus", out string statusName))
            {
                if (string.Equals(statusName, LegacyExecutionStatus.Succeeded, StringComparison.OrdinalIgnoreCase))
                    this.TrueCondition = Condition.NoErrors;
                else
                    this.TrueCondition = Condition.AnyErrors;
            }
        }
    }

    internal sealed class ExecutionStatusPredicateEditor : PredicateEditorBase
    {
        private RadioButtonList radioButtons;

        public override void BindToForm(PredicateBase extension)
        {
            var predicate = (ExecutionStatusPredicate)extension;
            this.radioButtons.SelectedValue = GetStatusValue(predicate.TrueCondition);
        }
        public override PredicateBase CreateFromForm()
        {
            return new ExecutionStatusPredicate
            {
                TrueCondition = (ExecutionStatusPredicate.Condition)int.Parse(this.radioButtons.SelectedValue)
            };
        }

        protected override void CreateChildControls()
        {
            this.radioButtons = new RadioButtonList();
            this.radioButtons.Items.Add(new ListItem("All previous actions have succeeded", GetStatusValue(ExecutionStatusPredicate.Condition.AllSucceeded)));
            this.radioButtons.Items.Add(new ListItem("At least one previous action has a warning", GetStatusValue(ExecutionStatusPredicate.Condition.AnyWarnings)));
            this.radioButtons.Items.Add(new ListItem("At least one previous action has a warning or has failed", GetStatusValue(ExecutionStatusPredicate.Condition.AnyWarningsOrErrors)));
            this.radioButtons.Items.Add(new ListItem("At least one previous action has failed", GetStatusValue(ExecutionStatusPredicate.Condition.AnyErrors)));
            this.radioButtons.Items.Add(new ListItem("No previous actions have failed", GetStatusValue(ExecutionStatusPredicate.Condition.NoErrors)));
            // NoErrors is preselected, so an untouched form produces a NoErrors predicate.
            this.radioButtons.SelectedValue = GetStatusValue(ExecutionStatusPredicate.Condition.NoErrors);
            this.Controls.Add(new Control[]
            {
                new P("Evaluate to true when:"),
                this.radioButtons
            });
        }

        /// <summary>
        /// Example: AnyErrors becomes "3", and CreateFromForm turns "3" back into AnyErrors with
        /// int.Parse and a cast.
        /// </summary>
        private static string GetStatusValue(ExecutionStatusPredicate.Condition status)
        {
            return ((int)status).ToString();
        }
    }
}
