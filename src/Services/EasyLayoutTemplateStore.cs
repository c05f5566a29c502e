/*
 * Reads, adds and deletes layout templates through the database context. ListAsync returns
 * untracked rows sorted by Name. GetByKeyAsync short-circuits blank keys to null. SaveAsync
 * derives a unique "user-" key from the name, fills the timestamps with one UTC instant, and saves
 * at once. DeleteAsync returns quietly when the id is not found.
 */
using QUALARA.EasyCreator.Domain;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core.Data;

namespace QUALARA.EasyCreator.Services;

public class EasyLayoutTemplateStore : IEasyLayoutTemplateStore
{
    private readonly SmartDbContext _db;

    public EasyLayoutTemplateStore(SmartDbContext db)
    {
        _db = db;
    }

	    public async Task<IList<EasyLayoutTemplate>> ListAsync(CancellationToken ct = default)
	    {
	        return await _db.QualaraEasyCreatorTemplates().AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
	    }

    public Task<EasyLayoutTemplate> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult<EasyLayoutTemplate>(null);
        }
        // Without AsNoTracking, the returned template is tracked by the context.
        return _db.QualaraEasyCreatorTemplates().FirstOrDefaultAsync(x => x.Key == key, ct);
    }

    public Task<EasyLayoutTemplate> GetByIdAsync(int id, CancellationToken ct = default)
    {
        return _db.QualaraEasyCreatorTemplates().FindByIdAsync(id, false, ct).AsTask();
    }

    public async Task<EasyLayoutTemplate> SaveAsync(string name, string description, string layoutJson, bool hasContent = false, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Key is built from the raw name, while Name falls back to "Template" when the name is
        // empty.
        var entity = new EasyLayoutTemplate
        {
            Key = await UniqueKeyAsync(name, ct),
            Name = name.NullEmpty() ?? "Template",
            Description = description,
            LayoutJson = layoutJson,
            IsSystem = false,
            HasContent = hasContent,
            CreatedOnUtc = now,
	            UpdatedOnUtc = now
	        };
        _db.QualaraEasyCreatorTemplates().Add(entity);
        await _db.SaveChangesAsync(ct);
        return entity;
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.QualaraEasyCreatorTemplates().FindByIdAsync(id, true, ct);
        if (entity == null)
        {
            return;
        }
	        _db.QualaraEasyCreatorTemplates().Remove(entity);
	        await _db.SaveChangesAsync(ct);
	    }

    private async Task<string> UniqueKeyAsync(string name, CancellationToken ct)
    {
        // For example, "My Hero" becomes "user-my-hero"; if that key exists, "user-my-hero-2" is
        // tried, then "-3", with one query per attempt.
        var baseKey = "user-" + Slugify(name);
        string key = baseKey;
        int i = 2;
        while (await _db.QualaraEasyCreatorTemplates().AnyAsync(x => x.Key == key, ct))
        {
            key = baseKey + "-" + (i++);
        }
        return key;
    }

    private static string Slugify(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return NodeTreeKey();
        var lower = s.Trim().ToLowerInvariant();
        // Tracing "  Hero!! Banner ", it trims and lowercases to "hero!! banner", maps
        // non-alphanumerics to "hero---banner", and the next loop collapses that to "hero-banner".
        var safe = new string(lower.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        while (safe.Contains("--")) safe = safe.Replace("--", "-");
        // A name of only symbols, such as "!!!", leaves nothing, so a random key is used.
        return safe.Length == 0 ? NodeTreeKey() : safe;
    }

    private static string NodeTreeKey()
    {
        // Takes the first 8 hex digits of a new GUID, so such keys do not reflect the name.
        return Guid.NewGuid().ToString("N").Substring(0, 8);
    }

}
