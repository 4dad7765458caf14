// Plain stand-in of the host's helper library (Privobex): distinct by a key.
namespace Privobex
{
    public static partial class EnumerableExtensions
    {
        /// <summary>The first item of each key, in order.</summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(key(item)))
                    yield return item;
            }
        }
    }
}
