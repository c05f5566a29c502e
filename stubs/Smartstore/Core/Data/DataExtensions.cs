// Stand-in for the host platform (Smartstore): query and DbSet extension methods (FindByIdAsync, ApplyStoreFilter, GetManyAsync).
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Stores;
using Smartstore.Domain;

namespace Smartstore.Core.Data
{
    public static class DataExtensions
    {
        /// <summary>Finds an entity by id; tracked uses the change tracker (DbSet.FindAsync), untracked queries without tracking.</summary>
        public static ValueTask<T> FindByIdAsync<T>(this DbSet<T> dbSet, int id, bool tracked = true, CancellationToken cancelToken = default)
            where T : BaseEntity
        {
            if (id == 0)
                return ValueTask.FromResult<T>(null);

            if (tracked)
                return dbSet.FindAsync(new object[] { id }, cancelToken);

            return new ValueTask<T>(dbSet.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancelToken));
        }

        /// <summary>Loads the entities with the given ids (any order; unknown ids are skipped).</summary>
        public static Task<List<T>> GetManyAsync<T>(this IQueryable<T> query, IEnumerable<int> ids, CancellationToken cancelToken = default)
            where T : BaseEntity
        {
            var arr = (ids ?? Enumerable.Empty<int>()).Distinct().ToArray();
            if (arr.Length == 0)
                return Task.FromResult(new List<T>());

            return query.Where(x => arr.Contains(x.Id)).ToListAsync(cancelToken);
        }

        /// <summary>
        /// Keeps entities that are not limited to stores, or that have a StoreMapping row (EntityName = type name) for the store.
        /// storeId 0 applies no filter.
        /// </summary>
        public static IQueryable<T> ApplyStoreFilter<T>(this IQueryable<T> query, int storeId)
            where T : BaseEntity, IStoreRestricted
        {
            if (storeId == 0)
                return query;

            var db = FindDbContext(query);
            if (db == null)
                return query.Where(x => !x.LimitedToStores);

            var entityName = typeof(T).Name;
            var mappings = db.Set<StoreMapping>();
            return query.Where(x => !x.LimitedToStores
                || mappings.Any(m => m.EntityName == entityName && m.EntityId == x.Id && m.StoreId == storeId));
        }

        /// <summary>The DbContext an EF query belongs to (via the query provider), or null.</summary>
        private static DbContext FindDbContext(IQueryable query)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                object Get(object obj, string name)
                {
                    if (obj == null)
                        return null;
                    for (var t = obj.GetType(); t != null; t = t.BaseType)
                    {
                        var f = t.GetField(name, flags);
                        if (f != null)
                            return f.GetValue(obj);
                        var p = t.GetProperty(name, flags);
                        if (p != null)
                            return p.GetValue(obj);
                    }
                    return null;
                }

                var compiler = Get(query.Provider, "_queryCompiler");
                var contextFactory = Get(compiler, "_queryContextFactory");
                var dependencies = Get(contextFactory, "Dependencies");
                var current = Get(dependencies, "CurrentContext");
                return Get(current, "Context") as DbContext;
            }
            catch
            {
                return null;
            }
        }
    }
}
