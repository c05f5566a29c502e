// Stand-in for the host platform (Smartstore): object-to-object property mapping.
using System.Collections.Concurrent;
using System.Reflection;

namespace Smartstore.ComponentModel
{
    public static class MappingExtensions
    {
        private static readonly ConcurrentDictionary<(Type, Type), (PropertyInfo From, PropertyInfo To)[]> _maps = new();

        /// <summary>Creates a new <typeparamref name="TDestination"/> and copies every same-named, assignable property; mismatches are skipped.</summary>
        public static TDestination Map<TDestination>(this object source) where TDestination : new()
        {
            var dest = new TDestination();
            MapTo(source, dest);
            return dest;
        }

        /// <summary>Copies every same-named, assignable property of <paramref name="source"/> to <paramref name="destination"/>.</summary>
        public static void MapTo(this object source, object destination)
        {
            if (source == null || destination == null)
                return;

            var pairs = _maps.GetOrAdd((source.GetType(), destination.GetType()), key =>
            {
                var to = key.Item2.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanWrite && p.SetMethod?.IsPublic == true && p.GetIndexParameters().Length == 0)
                    .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());

                return key.Item1.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .Where(p => to.TryGetValue(p.Name, out var t) && t.PropertyType.IsAssignableFrom(p.PropertyType))
                    .Select(p => (p, to[p.Name]))
                    .ToArray();
            });

            foreach (var (from, to) in pairs)
            {
                try
                {
                    to.SetValue(destination, from.GetValue(source));
                }
                catch
                {
                    // A property that cannot be read or written is skipped.
                }
            }
        }
    }
}
