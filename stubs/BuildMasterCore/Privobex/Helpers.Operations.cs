// Plain stand-in of the host's helper library (Privobex) and of the editor contexts that suggestion providers read: the
// members operations call. Not the real server.
namespace Privobex
{
    public static partial class AH
    {
        /// <summary>The values joined, or empty when any of them is null or empty.</summary>
        public static string ConcatNE(params string[] values) => values.Any(string.IsNullOrEmpty) ? string.Empty : string.Concat(values);

        public static SwitchBuilder<T, TResult> Switch<T, TResult>(T value) => new(value);

        /// <summary>The result of the first case equal to the value (default when none is).</summary>
        public sealed partial class SwitchBuilder<T, TResult>
        {
            private readonly T value;
            private bool matched;
            private TResult result;

            public SwitchBuilder(T value) => this.value = value;

            public SwitchBuilder<T, TResult> Case(T match, TResult result)
            {
                if (!this.matched && EqualityComparer<T>.Default.Equals(this.value, match))
                {
                    this.matched = true;
                    this.result = result;
                }
                return this;
            }

            public TResult End() => this.result;
        }
    }

    public static partial class PrivobexLib
    {
        public static readonly Task NullTask = Task.CompletedTask;
    }
}

namespace Privobex.Web.Plans
{
    public partial interface IOperationEditorContext
    {
        int? ProjectId { get; }
    }
}

namespace Privobex.BuildMaster.Web.Controls.Plans { internal static class NamespaceMarker { } }
