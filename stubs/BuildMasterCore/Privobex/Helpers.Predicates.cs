// Plain stand-in of the host's helper library (Privobex): a switch case whose result is computed only when it matches, and
// null for an evaluated value that equals a text.
using Privobex.ExecutionEngine;

namespace Privobex
{
    public static partial class AH
    {
        public static SwitchBuilder<TValue, TResult> Case<TValue, TResult>(this SwitchBuilder<TValue, TResult> builder, TValue caseValue, Func<TResult> caseResult) =>
            builder.Matches(caseValue) ? builder.Case(caseValue, caseResult()) : builder;

        public sealed partial class SwitchBuilder<TValue, TResult>
        {
            internal bool Matches(TValue caseValue) => !this.matched && EqualityComparer<TValue>.Default.Equals(this.value, caseValue);
        }
    }

    public static partial class Util
    {
        public static string NullIf(RuntimeValue value, string nullValue) => AH.NullIf(value.ToString(), nullValue);
    }
}
