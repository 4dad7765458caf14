using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Variables;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// A predicate which is true if a variable is one of the provided values.
    /// </summary>
	[Serializable]
    [DisplayName("Variable")]
    [Description("Tests a variable against a value.")]
    [CustomEditor(typeof(VariablePredicateEditor))]
    public sealed class VariablePredicate : PredicateBase
    {
        /// <summary>
        /// Gets or sets the value of the variable.
        /// </summary>
        [Persistent]
        public string VariableValue { get; set; }

        /// <summary>
        /// Gets or sets the name of the variable to check.
        /// </summary>
        [Persistent]
        public string VariableName { get; set; }

        /// <summary>
        /// Gets or sets the predicate to determine a true/false value
        /// </summary>
        [Persistent]
        public VariablePredicateMatchMode MatchMode { get; set; }

        /// <summary>
        /// Returns true if the variable is in the set of provided values
        /// </summary>
        /// <param name="context">The action execution context.</param>
        /// <returns>True if the variable is in the set of values.</returns>
        public override bool Evaluate(IActionExecutionContext context)
        {
            //Determine the awareness of the application (old, new, or both)
            var app = Data.DB.Applications_GetApplication(context.ApplicationId).Applications_Extended.First();

            //Evaluation context used to look up legacy functions and expand the variable
            var evalContext = new LegacyVariableEvaluationContext(context, context.Variables);

            // The support code decides whether the name is written as ${name} or %name%.
            var variableSupport = app.VariableSupport_Code;

            var variableName = VariableName;

            //Format the variable name as code
            string vtree;
            // New-only apps always get ${name}; old-only apps always get %name%.
            if (string.Equals(variableSupport, VariableSupportCodes.New))
            {
                //App is new variable support, all variables must use new syntax
                vtree = "${" + variableName + "}";
            }
            else if (string.Equals(variableSupport, VariableSupportCodes.Old))
            {
                //App is using only old variable support, wrap in %%'s regardless of legacy variable being a function or not.
                vtree = "%" + variableName + "%";
            }
            else
            {
                //App is mixed mode, determine if the variable is new, old function, or old non-function
                if (variableName.IndexOfAny(new[] { '(', ')' }) >= 0)
                {
                    //Parens indicates new variable type, no question about it
                    vtree = "${" + variableName + "}";
                }
                else
                {
                    //No parens, would appear as %foo%, bu this could be referring to a legacy function or legacy variable
                    if (evalContext.GetFunctionByAlias(variableName) != null)
                    {
                        //Variable is known as a legacy function
                        vtree = "%" + variableName + "%";
                    }
                    else
                    {
                        //unknown variable, or its a standard variable: either way treat as new variable
                        vtree = "${" + variableName + "}";
                        
                    }
                }
            }


            // If evaluation returns the expression text unchanged (for example "${Foo}" when Foo
            // is undefined), it becomes null, so an undefined variable counts as having no value.
            var expandedValue = Util.NullIf(VariableExpressionTree.Parse(vtree, variableSupport).Evaluate(evalContext), vtree);

            switch (this.MatchMode)
            {
                case VariablePredicateMatchMode.Equal:
                    // Equality ignores case, and a null expanded value equals only a null
                    // VariableValue.
                    return string.Equals(VariableValue, expandedValue, StringComparison.OrdinalIgnoreCase);
                case VariablePredicateMatchMode.NotEqual:
                    return !string.Equals(VariableValue, expandedValue, StringComparison.OrdinalIgnoreCase);
                case VariablePredicateMatchMode.HasValue:
                    // Whitespace-only values count as empty, so HasValue and IsEmpty are always
                    // opposites.
                    return !string.IsNullOrWhiteSpace(expandedValue);
                case VariablePredicateMatchMode.IsEmpty:
                    return string.IsNullOrWhiteSpace(expandedValue);
                case VariablePredicateMatchMode.Regex:
                    // Null inputs become empty strings; an empty pattern matches any value.
                    // Matching is case-sensitive, unlike Equal.
                    return Regex.IsMatch(expandedValue ?? string.Empty, VariableValue ?? string.Empty);
                default:
                    throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            string prefix;
            try
            {
                // Formatting with all support codes gives a display name without reading the
                // application.
                prefix = Extensibility.Variables.VariableExpressionTree.FormatVariableName(
						this.VariableName,
                        Data.Domains.VariableSupportCodes.All
				);
            }
            catch
            {
                // Fallback shows the new-style ${name} when formatting throws.
                prefix = "${" + this.VariableName + "}";
            }

            // Only the value modes append VariableValue, and HasValue and IsEmpty ignore it.
            return prefix + AH.Switch<VariablePredicateMatchMode, string>(this.MatchMode)
                .Case(VariablePredicateMatchMode.Equal, () => " = " + this.VariableValue)
                .Case(VariablePredicateMatchMode.NotEqual, () => " ≠ " + this.VariableValue)
                .Case(VariablePredicateMatchMode.HasValue, " has a value")
                .Case(VariablePredicateMatchMode.IsEmpty, " does not have a value")
                .Case(VariablePredicateMatchMode.Regex, () => " matches regular expression " + this.VariableValue)
                .End();
        }
    }
}
