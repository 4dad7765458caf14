// Plain stand-in of the host's helper library (Privobex): a sorted set of a sequence.
namespace Privobex
{
    public static partial class EnumerableExtensions
    {
        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new(source);
    }
}
