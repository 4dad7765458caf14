/*
 * Converts legacy plan predicates into the newer predicate model. ConvertPredicate dispatches on
 * the predicate's runtime type to one Convert overload per legacy kind. Group kinds recurse
 * through ConvertPredicate for each child. Kinds that test built-in conditions become
 * TruePredicate, EqualityPredicate or InequalityPredicate over variable-function expressions.
 * FormatFunction and FormatFunction2 build that expression text from a function's script alias and
 * arguments.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter
{
    internal static class PredicateImporter
    {
        /// <summary>
        /// The dynamic cast moves overload resolution to run time, so the most specific Convert for
        /// the actual type is chosen. Any type without its own overload lands on the PredicateBase
        /// one.
        /// </summary>
        public static Predicate ConvertPredicate(PredicateBase predicate) => Convert((dynamic)predicate);
        /// <summary>
        /// Unrecognised predicate kinds become a predicate over the literal "false" instead of
        /// throwing.
        /// </summary>
        private static Predicate Convert(PredicateBase predicate) => new TruePredicate("false");
        private static Predicate Convert(AndGroupPredicate predicate)
        {
            // A group with one child is unwrapped to that child's conversion, so no single-element
            // And is produced; the Or and Not groups do the same.
            if (predicate.Predicates.Length == 1)
                return ConvertPredicate(predicate.Predicates[0]);
            return new AndPredicate(predicate.Predicates.Select(p => ConvertPredicate(p)));
        }
        private static Predicate Convert(OrGroupPredicate predicate)
        {
            if (predicate.Predicates.Length == 1)
                return ConvertPredicate(predicate.Predicates[0]);
            return new OrPredicate(predicate.Predicates.Select(p => ConvertPredicate(p)));
        }
        private static Predicate Convert(NotGroupPredicate predicate)
        {
            if (predicate.Predicates.Length == 1)
                return new NotPredicate(ConvertPredicate(predicate.Predicates[0]));
            // Several children become Not(Or(...)), which holds only when no child holds. For
            // example, children A and B give Not(A or B).
            return new NotPredicate(new OrPredicate(predicate.Predicates.Select(p => ConvertPredicate(p))));
        }
        private static Predicate Convert(ContingentPromotionPredicate predicate)
        {
            var p = new TruePredicate(FormatFunction<ContingentPromotionVariableFunction>());
            // When TrueOnContingent is false, the contingent-promotion test is negated.
            return predicate.TrueOnContingent ? p : new NotPredicate(p);
        }
        /// <summary>
        /// The inclusion type is compared by the name DataDomain returns for it.
        /// </summary>
        private static Predicate Convert(DeployablePredicate predicate) => new EqualityPredicate(
            FormatFunction<DeployableStatusVariableFunction>(),
            DataDomain<DeployableInclusionTypes>.GetName(predicate.DeployableInclusionType)
        );
        private static Predicate Convert(ExecutionStatusPredicate predicate)
        {
            // NoErrors is any state other than "error", and AllSucceeded maps to the "normal"
            // state. AnyWarningsOrErrors is any state other than "normal".
            switch (predicate.TrueCondition)
            {
                case ExecutionStatusPredicate.Condition.NoErrors:
                    return new InequalityPredicate("$ExecutionState", "error");
                case ExecutionStatusPredicate.Condition.AllSucceeded:
                    return new EqualityPredicate("$ExecutionState", "normal");
                case ExecutionStatusPredicate.Condition.AnyWarnings:
                    // AnyWarnings matches only the "warning" state, whereas AnyWarningsOrErrors
                    // matches anything but "normal".
                    return new EqualityPredicate("$ExecutionState", "warning");
                case ExecutionStatusPredicate.Condition.AnyWarningsOrErrors:
                    return new InequalityPredicate("$ExecutionState", "normal");
                case ExecutionStatusPredicate.Condition.AnyErrors:
                    return new EqualityPredicate("$ExecutionState", "error");
                default:
                    // Conditions other than the five handled ones fall back to the literal "false"
                    // predicate, as unknown kinds do.
                    return new TruePredicate("false");
            }
        }
        private static Predicate Convert(ReExecutionPredicate predicate)
        {
            var p = new TruePredicate(FormatFunction<IsReexecutionVariableFunction>());
            return predicate.IsNotReexecution ? new NotPredicate(p) : p;
        }
        private static Predicate Convert(ReleaseNumberPredicate predicate)
        {
            // Each comparison mode maps to its operator text; for example, LessThanOrEqual gives
            // "<=".
            string op = AH.Switch<ReleaseNumberPredicateMode, string>(predicate.ComparisonMode)
                .Case(ReleaseNumberPredicateMode.Equal, "==")
                .Case(ReleaseNumberPredicateMode.NotEqual, "!=")
                .Case(ReleaseNumberPredicateMode.LessThan, "<")
                .Case(ReleaseNumberPredicateMode.GreaterThan, ">")
                .Case(ReleaseNumberPredicateMode.LessThanOrEqual, "<=")
                .Case(ReleaseNumberPredicateMode.GreaterThanOrEqual, ">=")
                .End();

            // The operator and release number become the function's two arguments. LessThan with
            // "1.2" gives the alias followed by "(<, 1.2)".
            return new TruePredicate(FormatFunction<CompareReleaseSequenceVariableFunction>(op, predicate.ReleaseNumber));
        }
        private static Predicate Convert(RollbackPredicate predicate)
        {
            var p = new TruePredicate(FormatFunction<IsRollbackVariableFunction>());
            return predicate.TrueOnRollback ? p : new NotPredicate(p);
        }
        private static Predicate Convert(VariablePredicate predicate)
        {
            // A variable named Foo becomes "${Foo}", a reference to that variable's value.
            string variable = "${" + predicate.VariableName + "}";

            switch (predicate.MatchMode)
            {
                case VariablePredicateMatchMode.Equal:
                    return new EqualityPredicate(variable, predicate.VariableValue);
                case VariablePredicateMatchMode.NotEqual:
                    return new InequalityPredicate(variable, predicate.VariableValue);
                case VariablePredicateMatchMode.HasValue:
                    // HasValue and IsEmpty are expressed as comparisons with the empty string.
                    return new InequalityPredicate(variable, string.Empty);
                case VariablePredicateMatchMode.IsEmpty:
                    return new EqualityPredicate(variable, string.Empty);
                case VariablePredicateMatchMode.Regex:
                    // Regex has no function type here, so the alias "MatchesRegex" is passed
                    // directly, with the variable and pattern as its arguments.
                    return new TruePredicate(FormatFunction2("MatchesRegex", variable, predicate.VariableValue));
                default:
                    // Unknown match modes throw, unlike unknown execution conditions, which become
                    // the "false" predicate.
                    throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Both sides are wrapped in $ToLower, so the pipeline name matches the workflow name
        /// regardless of case.
        /// </summary>
        private static Predicate Convert(WorkflowPredicate predicate)
            => new EqualityPredicate(
                "$ToLower(" + FormatFunction<PipelineNameVariableFunction>() + ")",
                "$ToLower(" + predicate.WorkflowName + ")"
            );

        /// <summary>
        /// The function type must carry ScriptAliasAttribute; of several aliases, the first is used.
        /// </summary>
        private static string FormatFunction<TFunction>(params string[] args)
            where TFunction : VariableFunction
        {
            // Only attributes declared on the type itself are read, because inherit is false.
            // First throws InvalidOperationException when there are none.
            var alias = typeof(TFunction).GetCustomAttributes(typeof(ScriptAliasAttribute), false).Cast<ScriptAliasAttribute>().First().Alias;
            return FormatFunction2(alias, args);
        }
        private static string FormatFunction2(string alias, params string[] args)
        {
            // The alias becomes a scalar variable reference, and with no arguments that reference
            // is the whole result.
            string variableName = new RuntimeVariableName(alias, RuntimeValueType.Scalar).ToString();

            if (args.Length == 0)
                return variableName;

            string argsList = "(" + string.Join(", ", args) + ")";

            // When the reference ends with a closing brace, the argument list goes just inside it,
            // so an ending "X}" becomes "X(a, b)}". Otherwise the list is appended.
            if (variableName.EndsWith("}"))
                return variableName.Insert(variableName.Length - 1, argsList);
            else
                return variableName + argsList;
        }
    }
}
