// Stand-in for the host platform (Smartstore): collection extension methods.
using Smartstore.Domain;

namespace Smartstore
{
    public static class EnumerableExtensions
    {
        /// <summary>Like ToDictionary, but a duplicate key does not throw (the last element wins).</summary>
        public static Dictionary<TKey, TSource> ToDictionarySafe<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            IEqualityComparer<TKey> comparer = null)
        {
            Guard.NotNull(source, nameof(source));
            Guard.NotNull(keySelector, nameof(keySelector));

            var dict = new Dictionary<TKey, TSource>(comparer ?? EqualityComparer<TKey>.Default);
            foreach (var item in source)
            {
                var key = keySelector(item);
                if (key != null)
                    dict[key] = item;
            }
            return dict;
        }

        /// <summary>Orders entities by the order of the given ids; entities whose id is not listed come last.</summary>
        public static IEnumerable<T> OrderBySequence<T>(this IEnumerable<T> source, IEnumerable<int> ids) where T : BaseEntity
        {
            Guard.NotNull(source, nameof(source));
            var positions = new Dictionary<int, int>();
            var i = 0;
            foreach (var id in ids ?? Enumerable.Empty<int>())
                positions.TryAdd(id, i++);

            return source.OrderBy(x => positions.TryGetValue(x.Id, out var pos) ? pos : int.MaxValue);
        }
    }
}
