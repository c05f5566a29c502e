// Stand-in for the host platform (Smartstore): resource texts (lookup, xml import, delete).
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Data;

namespace Smartstore.Core.Localization
{
    public interface ILocalizationService
    {
        /// <summary>
        /// The resource text of the language (0 = working language). A missing key gives defaultValue if not empty,
        /// else "" with returnEmptyIfNotFound, else the key.
        /// </summary>
        string GetResource(string resourceKey, int languageId = 0, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);

        /// <summary>
        /// Imports &lt;Language&gt;&lt;LocaleResource Name="..."&gt;&lt;Value&gt;text&lt;/Value&gt;&lt;/LocaleResource&gt;&lt;/Language&gt;
        /// into the language (existing keys are updated) and saves. Returns the number of resources imported.
        /// </summary>
        Task<int> ImportResourcesFromXmlAsync(Language language, string xmlPath);

        /// <summary>Deletes the resources of all languages whose name starts with the prefix.</summary>
        Task DeleteResourcesAsync(string prefix);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly SmartDbContext _db;
        private readonly IWorkContext _workContext;
        private readonly ILogger<LocalizationService> _logger;
        /// <summary>
        /// The cache lasts only as long as this scoped instance. Smartstore, unlike this stub,
        /// keeps resources in its shared cache across requests.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> _cache = new();

        public LocalizationService(SmartDbContext db, IWorkContext workContext, ILogger<LocalizationService> logger)
        {
            _db = db;
            _workContext = workContext;
            _logger = logger;
        }

        private Dictionary<string, string> Resources(int languageId)
        {
            if (!_cache.TryGetValue(languageId, out var dict))
            {
                dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in _db.Set<LocaleStringResource>().AsNoTracking().Where(x => x.LanguageId == languageId)
                    .Select(x => new { x.ResourceName, x.ResourceValue }).ToList())
                {
                    dict[r.ResourceName] = r.ResourceValue;
                }
                _cache[languageId] = dict;
            }
            return dict;
        }

        public string GetResource(string resourceKey, int languageId = 0, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            if (string.IsNullOrEmpty(resourceKey))
                return string.Empty;

            if (languageId <= 0)
                languageId = _workContext.WorkingLanguage?.Id ?? 0;

            if (Resources(languageId).TryGetValue(resourceKey.Trim(), out var value))
                return value;

            if (logIfNotFound)
                _logger.LogDebug("Resource string '{Key}' not found for language {LanguageId}", resourceKey, languageId);

            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;

            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public async Task<int> ImportResourcesFromXmlAsync(Language language, string xmlPath)
        {
            ArgumentNullException.ThrowIfNull(language);

            var doc = XDocument.Load(xmlPath);
            var set = _db.Set<LocaleStringResource>();
            var existing = (await set.Where(x => x.LanguageId == language.Id).ToListAsync())
                .GroupBy(x => x.ResourceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var count = 0;
            foreach (var el in doc.Descendants("LocaleResource"))
            {
                var name = ((string)el.Attribute("Name"))?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;

                var value = (string)el.Element("Value") ?? string.Empty;
                if (existing.TryGetValue(name, out var row))
                {
                    row.ResourceValue = value;
                }
                else
                {
                    row = new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value };
                    set.Add(row);
                    existing[name] = row;
                }
                count++;
            }

            await _db.SaveChangesAsync();
            _cache.Remove(language.Id);
            return count;
        }

        public async Task DeleteResourcesAsync(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return;

            await _db.Set<LocaleStringResource>().Where(x => x.ResourceName.StartsWith(prefix)).ExecuteDeleteAsync();
            _cache.Clear();
        }
    }
}
