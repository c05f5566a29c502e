// Stand-in for the host platform (Smartstore): URL slugs (normalize, make unique, save, read, resolve).
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Domain;

namespace Smartstore.Core.Seo
{
    public class SaveSlugResult
    {
        public string Slug { get; init; }
        public UrlRecord UrlRecord { get; init; }
        public bool WasChanged { get; init; }
    }

    public interface IUrlService
    {
        /// <summary>The active slug of the entity for the language, or "" when it has none.</summary>
        Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0);

        /// <summary>
        /// Normalizes the slug (with ensureNotEmpty an empty slug is made from the entity's name), makes it unique
        /// among all UrlRecords and adds/activates the entity's UrlRecord in the scoped SmartDbContext.
        /// Does not save: the caller saves. An empty slug without ensureNotEmpty changes nothing (Slug = null).
        /// </summary>
        Task<SaveSlugResult> SaveSlugAsync<T>(T entity, string slug, bool ensureNotEmpty = false, int languageId = 0)
            where T : BaseEntity, ISlugSupported;

        /// <summary>The UrlRecord of the slug (the active one first), or null.</summary>
        Task<UrlRecord> GetUrlRecordBySlugAsync(string slug);
    }

    public class UrlService : IUrlService
    {
        /// <summary>Slugs that would shadow host paths.</summary>
        private static readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase)
        {
            "admin", "login", "logout", "modules", "media", "api", "home", "themes", "images", "css", "js", "lib"
        };

        private readonly SmartDbContext _db;

        public UrlService(SmartDbContext db)
        {
            _db = db;
        }

        public async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0)
        {
            var slug = await _db.Set<UrlRecord>().AsNoTracking()
                .Where(x => x.EntityId == entityId && x.EntityName == entityName && x.LanguageId == languageId && x.IsActive)
                .OrderByDescending(x => x.Id)
                .Select(x => x.Slug)
                .FirstOrDefaultAsync();
            return slug ?? string.Empty;
        }

        public async Task<UrlRecord> GetUrlRecordBySlugAsync(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug))
                return null;
            slug = slug.Trim().ToLowerInvariant();
            return await _db.Set<UrlRecord>().AsNoTracking()
                .Where(x => x.Slug == slug)
                .OrderByDescending(x => x.IsActive)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();
        }

        public async Task<SaveSlugResult> SaveSlugAsync<T>(T entity, string slug, bool ensureNotEmpty = false, int languageId = 0)
            where T : BaseEntity, ISlugSupported
        {
            ArgumentNullException.ThrowIfNull(entity);

            var entityName = LocalizationExtensions.GetEntityName(entity);
            var normalized = NormalizeSlug(slug);
            if (normalized.Length == 0 && ensureNotEmpty)
                normalized = NormalizeSlug(GetDisplayName(entity));
            if (normalized.Length == 0 && ensureNotEmpty)
                normalized = NormalizeSlug(entityName + "-" + entity.Id);
            if (normalized.Length == 0)
                return new SaveSlugResult();

            var set = _db.Set<UrlRecord>();
            var own = await set.Where(x => x.EntityId == entity.Id && x.EntityName == entityName && x.LanguageId == languageId).ToListAsync();
            own = own.Union(set.Local.Where(x => x.EntityId == entity.Id && x.EntityName == entityName && x.LanguageId == languageId)).ToList();

            var unique = await MakeUniqueAsync(normalized, entity.Id, entityName);
            var record = own.FirstOrDefault(x => x.Slug == unique);
            var changed = record == null || !record.IsActive || own.Any(x => x != record && x.IsActive);

            foreach (var other in own.Where(x => x != record && x.IsActive))
                other.IsActive = false;

            if (record == null)
            {
                record = new UrlRecord { EntityId = entity.Id, EntityName = entityName, LanguageId = languageId, Slug = unique, IsActive = true };
                set.Add(record);
            }
            else
            {
                record.IsActive = true;
            }

            return new SaveSlugResult { Slug = unique, UrlRecord = record, WasChanged = changed };
        }

        private async Task<string> MakeUniqueAsync(string slug, int entityId, string entityName)
        {
            var set = _db.Set<UrlRecord>();
            var candidate = slug;
            for (var i = 2; ; i++)
            {
                var c = candidate;
                // The reserved words are a fixed set in this stub, whereas Smartstore reads its
                // reserved slugs from the SEO settings (ReservedUrlRecordSlugs), so changing those
                // settings has no effect here.
                var takenByOther = _reserved.Contains(c)
                    || await set.AnyAsync(x => x.Slug == c && !(x.EntityId == entityId && x.EntityName == entityName))
                    || set.Local.Any(x => x.Slug == c && !(x.EntityId == entityId && x.EntityName == entityName));
                if (!takenByOther)
                    return candidate;
                candidate = slug + "-" + i;
            }
        }

        /// <summary>Lower-case a-z, 0-9 and single dashes; umlauts transliterated, other diacritics dropped; at most 200 chars.</summary>
        public static string NormalizeSlug(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Only ä, ö, ü and ß are transliterated, by a fixed rule in this stub; Smartstore
            // takes its character conversions from the SEO settings (SeoNameCharConversion).
            value = value.Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                    continue;
                if (ch is >= 'a' and <= 'z' or >= '0' and <= '9')
                    sb.Append(ch);
                else if (sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
            }

            var result = sb.ToString().Trim('-');
            if (result.Length > 200)
                result = result[..200].TrimEnd('-');
            return result;
        }

        private static string GetDisplayName(object entity)
        {
            var type = entity.GetType();
            var method = type.GetMethod("GetDisplayName", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
            if (method?.ReturnType == typeof(string) && method.Invoke(entity, null) is string name && !string.IsNullOrWhiteSpace(name))
                return name;

            foreach (var prop in new[] { "Name", "Title", "SystemName" })
            {
                if (type.GetProperty(prop)?.GetValue(entity) is string s && !string.IsNullOrWhiteSpace(s))
                    return s;
            }
            return null;
        }
    }
}
