/*
 * Approves a promotion when a named variable, evaluated for the promotion's context, equals a
 * required value regardless of case. GetStatusAsync turns a bare name into a variable expression,
 * evaluates it, and compares the result's string form. GetDescription only formats the rule.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Variables;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Variable")]
    [Description("Ensures a specified variable value before promotion to the pipeline stage.")]
    [CustomEditor(typeof(VariablePromotionRequirementEditor))]
    public sealed class VariablePromotionRequirement : PromotionRequirement
    {
        [Persistent]
        [Required]
        [DisplayName("Variable name")]
        public string VariableName { get; set; }

        [Persistent]
        [Required]
        [DisplayName("Required value")]
        public string VariableValue { get; set; }

        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            string varName = VariableName ?? string.Empty;
            // Names that already start with $, @ or % are used as written, while a bare name such
            // as "Env" becomes "${Env}". An empty name is parsed unchanged.
            if (varName.Length > 0 && varName[0] != '$' && varName[0] != '@' && varName[0] != '%')
            {
                varName = "${" + varName + "}";
            }

            var value = await ProcessedString.Parse(varName).EvaluateValueAsync(new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(context)));

            // The comparison is ordinal and ignores case, so a required "Prod" matches an
            // evaluated "PROD".
            if (string.Equals(this.VariableValue, value.AsString(), System.StringComparison.OrdinalIgnoreCase))
            {
                return new PromotionRequirementStatus(PromotionRequirementState.Approved, new RichDescription(new Hilite(varName), " = ", new Hilite(value.ToString())));
            }
            else
            {
                return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription(new Hilite(varName), " = ", new Hilite(value.ToString()), " (must be ", new Hilite(this.VariableValue), ")"));
            }
        }
        public override RichDescription GetDescription()
        {
            var varName = this.VariableName ?? string.Empty;

            if (varName.Length > 0 && varName[0] != '$' && varName[0] != '@' && varName[0] != '%')
            {
                // Shows a bare name as "$Env" here, while GetStatusAsync evaluates "${Env}".
                varName = "$" + varName;
            }

            return new RichDescription(new Hilite(varName), " = ", new Hilite(this.VariableValue));
        }
    }
}
