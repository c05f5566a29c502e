// Stand-in for the host platform (Smartstore): the generic attributes of one entity, read and written as GenericAttribute rows.
using System.ComponentModel;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Common;

namespace Smartstore.Domain
{
    /// <summary>
    /// Generic attributes of an entity: rows of GenericAttribute with KeyGroup = entity type name and EntityId = entity id.
    /// The SmartDbContext that loads or tracks the entity attaches itself; SaveChangesAsync saves through it.
    /// </summary>
    public class GenericAttributeCollection
    {
        private readonly EntityWithAttributes _entity;
        private List<GenericAttribute> _rows;

        public GenericAttributeCollection(EntityWithAttributes entity)
        {
            _entity = entity;
            KeyGroup = entity.GetType().Name;
        }

        public string KeyGroup { get; }

        public int StoreId { get; set; }

        internal DbContext Context { get; set; }

        private List<GenericAttribute> Rows
        {
            get
            {
                if (_rows == null)
                {
                    if (Context == null || _entity.Id == 0)
                        _rows = new List<GenericAttribute>();
                    else
                        _rows = Context.Set<GenericAttribute>()
                            .Where(x => x.KeyGroup == KeyGroup && x.EntityId == _entity.Id && x.StoreId == StoreId)
                            .ToList();
                }
                return _rows;
            }
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            var row = Rows.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (row?.Value == null)
                return defaultValue;

            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(string))
                    return (T)(object)row.Value;
                return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(row.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        public void Set<T>(string key, T value)
        {
            var row = Rows.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            var str = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

            if (str == null)
            {
                if (row != null)
                {
                    Rows.Remove(row);
                    if (row.Id != 0)
                        Context?.Set<GenericAttribute>().Remove(row);
                }
                return;
            }

            if (row == null)
            {
                row = new GenericAttribute { KeyGroup = KeyGroup, Key = key, EntityId = _entity.Id, StoreId = StoreId };
                Rows.Add(row);
                Context?.Set<GenericAttribute>().Add(row);
            }

            row.Value = str;
        }

        public async Task<int> SaveChangesAsync(CancellationToken cancelToken = default)
        {
            if (Context == null)
                throw new InvalidOperationException("The entity is not attached to a SmartDbContext; generic attributes cannot be saved.");

            foreach (var row in Rows.Where(r => r.EntityId == 0))
                row.EntityId = _entity.Id;

            return await Context.SaveChangesAsync(cancelToken);
        }
    }
}
