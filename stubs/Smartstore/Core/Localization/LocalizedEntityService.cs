// Stand-in for the host platform (Smartstore): localized entity values (LocalizedProperty rows).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    public interface ILocalizedEntityService
    {
        /// <summary>The localized value or null.</summary>
        string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey);

        /// <summary>
        /// Adds, updates or (for an empty value) removes the LocalizedProperty row of the entity property in the
        /// scoped SmartDbContext. Does not save: the caller saves.
        /// </summary>
        Task ApplyLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
            where T : BaseEntity;
    }

    public class LocalizedEntityService : ILocalizedEntityService
    {
        private readonly SmartDbContext _db;
        private readonly Dictionary<(int, string), Dictionary<(int, string), string>> _cache = new();

        public LocalizedEntityService(SmartDbContext db)
        {
            _db = db;
        }

        public string GetLocalizedValue(int languageId, int entityId, string localeKeyGroup, string localeKey)
        {
            if (languageId <= 0 || entityId <= 0 || string.IsNullOrEmpty(localeKeyGroup) || string.IsNullOrEmpty(localeKey))
                return null;

            var cacheKey = (languageId, localeKeyGroup);
            if (!_cache.TryGetValue(cacheKey, out var values))
            {
                values = new Dictionary<(int, string), string>();
                foreach (var p in _db.Set<LocalizedProperty>().AsNoTracking()
                    .Where(x => x.LanguageId == languageId && x.LocaleKeyGroup == localeKeyGroup)
                    .Select(x => new { x.EntityId, x.LocaleKey, x.LocaleValue })
                    .ToList())
                {
                    values[(p.EntityId, p.LocaleKey)] = p.LocaleValue;
                }
                _cache[cacheKey] = values;
            }

            return values.TryGetValue((entityId, localeKey), out var value) ? value : null;
        }

        public async Task ApplyLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
            where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentNullException.ThrowIfNull(keySelector);

            var keyGroup = LocalizationExtensions.GetEntityName(entity);
            var key = LocalizationExtensions.GetPropertyName(keySelector);
            var entityId = entity.Id;
            var set = _db.Set<LocalizedProperty>();

            var prop = set.Local.FirstOrDefault(x =>
                    x.EntityId == entityId && x.LanguageId == languageId && x.LocaleKeyGroup == keyGroup && x.LocaleKey == key
                    && _db.Entry(x).State != EntityState.Deleted)
                ?? await set.FirstOrDefaultAsync(x =>
                    x.EntityId == entityId && x.LanguageId == languageId && x.LocaleKeyGroup == keyGroup && x.LocaleKey == key);

            if (string.IsNullOrWhiteSpace(localeValue))
            {
                if (prop != null)
                    set.Remove(prop);
            }
            else if (prop != null)
            {
                if (_db.Entry(prop).State == EntityState.Deleted)
                    _db.Entry(prop).State = EntityState.Modified;
                if (prop.LocaleValue != localeValue)
                    prop.LocaleValue = localeValue;
            }
            else
            {
                set.Add(new LocalizedProperty
                {
                    EntityId = entityId,
                    LanguageId = languageId,
                    LocaleKeyGroup = keyGroup,
                    LocaleKey = key,
                    LocaleValue = localeValue
                });
            }

            _cache.Remove((languageId, keyGroup));
        }
    }
}
