// Stand-in for the host platform (Smartstore): the language service (languages from the database).
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;

namespace Smartstore.Core.Localization
{
    public interface ILanguageService
    {
        /// <summary>Languages ordered by DisplayOrder; unpublished ones only with showHidden.</summary>
        List<Language> GetAllLanguages(bool showHidden = false, int storeId = 0);

        /// <summary>The store's default language: the first published language by DisplayOrder.</summary>
        int GetMasterLanguageId(int storeId = 0);

        Language GetLanguageById(int id);

        Language GetLanguageBySeoCode(string seoCode);
    }

    public class LanguageService : ILanguageService
    {
        private readonly SmartDbContext _db;
        private List<Language> _all;

        public LanguageService(SmartDbContext db)
        {
            _db = db;
        }

        private List<Language> All()
            => _all ??= _db.Set<Language>().AsNoTracking().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Id).ToList();

        public List<Language> GetAllLanguages(bool showHidden = false, int storeId = 0)
            => All().Where(x => showHidden || x.Published).ToList();

        public int GetMasterLanguageId(int storeId = 0)
            => (All().FirstOrDefault(x => x.Published) ?? All().FirstOrDefault())?.Id ?? 0;

        public Language GetLanguageById(int id)
            => All().FirstOrDefault(x => x.Id == id);

        public Language GetLanguageBySeoCode(string seoCode)
            => string.IsNullOrEmpty(seoCode)
                ? null
                : All().FirstOrDefault(x => string.Equals(x.UniqueSeoCode, seoCode, StringComparison.OrdinalIgnoreCase));
    }
}
