/*
 * Stores and edits EasyStory records and bakes each story's rendered HTML and CSS into HtmlCache
 * and CssCache when content is saved. Content arrives in one of three forms: raw canvas markup,
 * template slot values per viewport, or a layout document composed by the layout composer. Each
 * save path sanitizes or composes the output, stamps UpdatedOnUtc and writes through the shared
 * SmartDbContext in one SaveChangesAsync. Creating, updating and every content save call
 * EnsureLicensed first, so they throw before touching data when licensing is not operational.
 * RebakeStoryAsync rebuilds a layout story from its stored LayoutJson and panel translations
 * through SaveLayoutAsync.
 */
using System.Linq.Expressions;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Templates;
using QUALARA.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Localization;
using Smartstore.Core.Seo;

namespace QUALARA.EasyCreator.Services
{
    public class EasyStoryService : IEasyStoryService
    {
        private readonly SmartDbContext _db;
        private readonly IEasyStoryRenderer _renderer;
        private readonly IEasyTemplateProvider _templateProvider;
        private readonly ILayoutComposer _layoutComposer;
        private readonly IMediaService _mediaService;
        private readonly IWorkContext _workContext;
        private readonly IQualaraLicenseService _licenseService;
        private readonly IUrlService _urlService;
        private readonly ILanguageService _languageService;
        private readonly ILogger<EasyStoryService> _logger;

        public EasyStoryService(
            SmartDbContext db,
            IEasyStoryRenderer renderer,
            IEasyTemplateProvider templateProvider,
            ILayoutComposer layoutComposer,
            IMediaService mediaService,
            IWorkContext workContext,
            IQualaraLicenseService licenseService,
            IUrlService urlService,
            ILanguageService languageService,
            ILogger<EasyStoryService> logger)
        {
            _db = db;
            _renderer = renderer;
            _templateProvider = templateProvider;
            _layoutComposer = layoutComposer;
            _mediaService = mediaService;
            _workContext = workContext;
            _licenseService = licenseService;
            _urlService = urlService;
            _languageService = languageService;
            _logger = logger;
        }

        public Task<string> GetPageSlugAsync(int storyId, CancellationToken ct = default)
            => _urlService.GetActiveSlugAsync(storyId, nameof(EasyStory), 0);

        public async Task SavePageSlugAsync(EasyStory story, string seName, CancellationToken ct = default)
        {
            // Only Page and Blog stories get a slug; any other story type returns without writing
            // anything.
            if (story.StoryType != StoryType.Page && story.StoryType != StoryType.Blog)
                return;

            // A blank or null seName falls back to the story's SystemName; if that is blank too,
            // no slug is saved.
            var slug = (seName ?? string.Empty).Trim();
            if (slug.Length == 0)
                slug = story.SystemName;

            if (string.IsNullOrWhiteSpace(slug))
                return;

            // The slug is staged by the host URL service and only persisted by the
            // SaveChangesAsync that follows.
            await _urlService.SaveSlugAsync<EasyStory>(story, slug, true);
            await _db.SaveChangesAsync(ct);
        }

        public Task<EasyStory> GetByIdAsync(int id, CancellationToken ct = default)
            => _db.QualaraEasyCreatorStories().FindByIdAsync(id, cancelToken: ct).AsTask();

        public Task<EasyStory> GetBySystemNameAsync(string systemName, CancellationToken ct = default)
            => _db.QualaraEasyCreatorStories().FirstOrDefaultAsync(x => x.SystemName == systemName, ct);

        public async Task<IList<EasyStory>> ListAsync(string filter = null, bool includeUnpublished = false, CancellationToken ct = default)
        {
            var q = _db.QualaraEasyCreatorStories().AsQueryable();

            // Without includeUnpublished only published stories are listed.
            if (!includeUnpublished)
                q = q.Where(x => x.IsPublished);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The trimmed filter matches a substring of either SystemName or Title, so " promo
                // " finds "SpringPromo" and a story titled "Promo week".
                var f = filter.Trim();
                q = q.Where(x => x.SystemName.Contains(f) || x.Title.Contains(f));
            }

            // Lower Priority comes first; equal priorities are ordered by SystemName.
            return await q.OrderBy(x => x.Priority).ThenBy(x => x.SystemName).ToListAsync(ct);
        }

        public async Task<int> CreateAsync(EasyStory story, CancellationToken ct = default)
        {
            EnsureLicensed();

            // Both timestamps take the same instant, so a new story has CreatedOnUtc equal to
            // UpdatedOnUtc.
            var now = DateTime.UtcNow;
            story.CreatedOnUtc = now;
            story.UpdatedOnUtc = now;

            // The requested name may be replaced with a suffixed one, so callers should read
            // SystemName back after creation.
            story.SystemName = await MakeUniqueSystemNameAsync(story.SystemName, ct);

            _db.QualaraEasyCreatorStories().Add(story);
            await _db.SaveChangesAsync(ct);
            return story.Id;
        }

        /// <summary>
        /// Returns baseName if no story uses it, otherwise the first free "baseName_N". With
        /// "Promo" and "Promo_1" taken, the result is "Promo_2".
        /// </summary>
        private async Task<string> MakeUniqueSystemNameAsync(string baseName, CancellationToken ct)
        {
            baseName = (baseName ?? string.Empty).Trim();
            // A blank or null name becomes "Story".
            if (baseName.Length == 0)
                baseName = "Story";

            // Loads only names equal to baseName or starting with "baseName_", drops nulls, and
            // compares them case-insensitively in memory, so "promo_1" blocks "Promo_1".
            var existing = new HashSet<string>(
                await _db.QualaraEasyCreatorStories()
                    .AsNoTracking()
                    .Where(s => s.SystemName == baseName || (s.SystemName != null && s.SystemName.StartsWith(baseName + "_")))
                    .Select(s => s.SystemName)
                    .ToListAsync(ct)
                    .ContinueWith(t => t.Result.Where(x => x != null)),
                StringComparer.OrdinalIgnoreCase);

            if (!existing.Contains(baseName))
                return baseName;

            for (var i = 1; i < 100000; i++)
            {
                var candidate = baseName + "_" + i;
                if (!existing.Contains(candidate))
                    return candidate;
            }

            // Reached only when all suffixes 1 through 99999 are taken; a six-character random hex
            // suffix is used instead.
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        public async Task UpdateAsync(EasyStory story, CancellationToken ct = default)
        {
            EnsureLicensed();

            story.UpdatedOnUtc = DateTime.UtcNow;
            // Update attaches the passed entity and marks it modified, so every property of the
            // given object is written.
            _db.QualaraEasyCreatorStories().Update(story);
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Unlike the save methods, deletion runs no license check, and an unknown id is a silent
        /// no-op.
        /// </summary>
        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var story = await _db.QualaraEasyCreatorStories().FindByIdAsync(id, cancelToken: ct);
            if (story == null)
                return;

            // The story's panels go with it; its slug goes through the host.
            _db.QualaraEasyCreatorPanels().RemoveRange(_db.QualaraEasyCreatorPanels().Where(p => p.StoryId == id));
            // The panel removals and the story removal are committed together by one
            // SaveChangesAsync.
            _db.QualaraEasyCreatorStories().Remove(story);
            await _db.SaveChangesAsync(ct);
        }

        public async Task SaveCanvasAsync(int storyId, string rawHtml, string rawCss, CancellationToken ct = default)
        {
            EnsureLicensed();

            var story = await _db.QualaraEasyCreatorStories().FirstOrDefaultAsync(s => s.Id == storyId, ct)
                ?? throw new InvalidOperationException($"EasyStory {storyId} not found");

            // Both inputs pass through the renderer's sanitizers before being cached; the stored
            // values are the sanitized output, not the raw input.
            story.HtmlCache = _renderer.SanitizeHtml(rawHtml);
            story.CssCache = _renderer.SanitizeCss(rawCss);
            story.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);

            // Logged sizes are the lengths of the sanitized strings, with 0 for null.
            _logger.LogInformation("QUALARA.EasyCreator: EasyStory {Id} saved (html={HtmlLen}b, css={CssLen}b)",
                storyId,
                story.HtmlCache?.Length ?? 0,
                story.CssCache?.Length ?? 0);
        }

        /// <summary>
        /// Stores per-viewport slot values for a template and bakes them into HTML. Phone values
        /// are the base, tablet falls back to phone and desktop to tablet for blank slots. Unknown
        /// story or template key throws InvalidOperationException.
        /// </summary>
        public async Task SaveSlotsAsync(
            int storyId,
            string templateKey,
            IDictionary<string, IDictionary<string, string>> valuesByViewport,
            CancellationToken ct = default)
        {
            EnsureLicensed();

            var story = await _db.QualaraEasyCreatorStories().FirstOrDefaultAsync(s => s.Id == storyId, ct)
                ?? throw new InvalidOperationException($"EasyStory {storyId} not found");

            var template = _templateProvider.Get(templateKey)
                ?? throw new InvalidOperationException($"EasyCreator template '{templateKey}' not found");

            // A null map is treated as empty, so every viewport resolves to an empty value set.
            valuesByViewport ??= new Dictionary<string, IDictionary<string, string>>();
            var phone = GetViewport(valuesByViewport, "phone");
            var tablet = GetViewport(valuesByViewport, "tablet");
            var desktop = GetViewport(valuesByViewport, "desktop");

            // The effective sets chain: desktop's fallback is tablet's effective set, which
            // already contains phone values. With phone {Title:"Hi"}, tablet {Title:""} and
            // desktop {} the desktop Title becomes "Hi".
            var phoneEff = EffectiveValues(template, phone);
            var tabletEff = EffectiveValues(template, tablet, phoneEff);
            var desktopEff = EffectiveValues(template, desktop, tabletEff);

            // Only raw tablet or desktop input counts; inherited phone values alone do not switch
            // to the multi-viewport output.
            var hasTablet = HasAnyValue(tablet);
            var hasDesktop = HasAnyValue(desktop);
            var multi = hasTablet || hasDesktop;

            string composedHtml;
            if (!multi)
            {
                // Single mode emits the phone composition with no wrapper and, further down, no
                // breakpoint CSS.
                composedHtml = _renderer.SanitizeHtml(await ComposeAsync(template, phoneEff));
            }
            else
            {
                var phoneHtml = _renderer.SanitizeHtml(await ComposeAsync(template, phoneEff));
                var tabletHtml = _renderer.SanitizeHtml(await ComposeAsync(template, tabletEff));
                var desktopHtml = _renderer.SanitizeHtml(await ComposeAsync(template, desktopEff));

                // Each variant sits in its own ec-rwp wrapper so RwpCss can show exactly one per
                // breakpoint.
                composedHtml = "<div class=\"ec-rwp ec-rwp--phone\">" + phoneHtml + "</div>"
                    + "<div class=\"ec-rwp ec-rwp--tablet\">" + tabletHtml + "</div>"
                    + "<div class=\"ec-rwp ec-rwp--desktop\">" + desktopHtml + "</div>";
            }

            story.TemplateKey = template.Key;
            // The raw per-viewport input is stored, not the effective sets, so blank slots keep
            // inheriting when the story is edited again.
            story.SlotValuesJson = System.Text.Json.JsonSerializer.Serialize(
                new Dictionary<string, IDictionary<string, string>>
                {
                    ["phone"] = phone,
                    ["tablet"] = tablet,
                    ["desktop"] = desktop,
                });
            story.HtmlCache = composedHtml;
            // RwpCss is appended only in multi mode, after the sanitized template CSS.
            story.CssCache = _renderer.SanitizeCss(template.Css ?? string.Empty) + (multi ? RwpCss : string.Empty);
            story.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);

            _logger.LogInformation("QUALARA.EasyCreator: EasyStory {Id} slots saved (template={Key}, rwp={Rwp}, html={HtmlLen}b)",
                storyId, template.Key, (multi ? "multi" : "single"), story.HtmlCache?.Length ?? 0);
        }

        /// <summary>Shows one viewport variant per breakpoint; the ec-force-vp-* classes force a variant regardless of the media queries.</summary>
        private const string RwpCss =
              ".ec-rwp--tablet,.ec-rwp--phone{display:none}"
            + "@media (max-width:1024px) and (min-width:641px){.ec-rwp--desktop{display:none}.ec-rwp--tablet{display:block}}"
            + "@media (max-width:640px){.ec-rwp--desktop,.ec-rwp--tablet{display:none}.ec-rwp--phone{display:block}}"
            + ".ec-force-vp-desktop .ec-rwp--desktop{display:block!important}.ec-force-vp-desktop .ec-rwp--tablet,.ec-force-vp-desktop .ec-rwp--phone{display:none!important}"
            + ".ec-force-vp-tablet .ec-rwp--tablet{display:block!important}.ec-force-vp-tablet .ec-rwp--desktop,.ec-force-vp-tablet .ec-rwp--phone{display:none!important}"
            + ".ec-force-vp-phone .ec-rwp--phone{display:block!important}.ec-force-vp-phone .ec-rwp--desktop,.ec-force-vp-phone .ec-rwp--tablet{display:none!important}";

        /// <summary>
        /// A missing key or null entry yields a new empty dictionary, so callers never see null and
        /// the stored JSON gets {} for that viewport.
        /// </summary>
        private static IDictionary<string, string> GetViewport(
            IDictionary<string, IDictionary<string, string>> map, string key)
        {
            if (map.TryGetValue(key, out var vals) && vals != null)
                return vals;
            return new Dictionary<string, string>();
        }

        private static bool HasAnyValue(IDictionary<string, string> values)
        {
            // Whitespace-only values count as empty, so {Title:"  "} does not count as input.
            return values != null && values.Values.Any(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>Own values, falling back to the previous breakpoint's set where a value is blank.</summary>
        private static IDictionary<string, string> EffectiveValues(
            EasyTemplate template, IDictionary<string, string> values, IDictionary<string, string> fallback = null)
        {
            var result = new Dictionary<string, string>();
            // Only slots declared by the template are copied, so extra keys in the input are
            // dropped and every declared slot gets an entry.
            foreach (var slot in template.Slots)
            {
                values.TryGetValue(slot.Name, out var v);
                if (string.IsNullOrWhiteSpace(v) && fallback != null)
                    fallback.TryGetValue(slot.Name, out v);
                // A slot missing from both sets ends up as an empty string rather than null.
                result[slot.Name] = v ?? string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Turns effective values into the values handed to SlotComposer, resolving image slots
        /// from media ids to URLs.
        /// </summary>
        private async Task<string> ComposeAsync(EasyTemplate template, IDictionary<string, string> effectiveValues)
        {
            var compose = new Dictionary<string, string>();
            foreach (var slot in template.Slots)
            {
                var value = effectiveValues.TryGetValue(slot.Name, out var v) ? v ?? string.Empty : string.Empty;
                if (slot.Type == SlotType.Image)
                {
                    compose[slot.Name] = string.Empty;
                    // An image slot holds a media file id as text; non-numeric, zero or negative
                    // values leave the URL empty, and so does a missing file.
                    if (int.TryParse(value, out var mediaId) && mediaId > 0)
                    {
                        // Each image slot triggers its own media lookup, awaited one after
                        // another.
                        var info = await _mediaService.GetFileByIdAsync(mediaId);
                        compose[slot.Name] = info?.GetUrl() ?? string.Empty;
                    }
                }
                else
                {
                    compose[slot.Name] = value;
                }
            }

            return SlotComposer.Compose(template, compose);
        }

        /// <summary>
        /// The layout is composed in the working language, and scope "-s{storyId}" is passed so
        /// each story's CSS is scoped to its own root class. Blog tags change only for Blog stories
        /// and only when non-null, so null keeps the existing tags.
        /// </summary>
        public async Task SaveLayoutAsync(
            int storyId,
            LayoutDocument doc,
            bool parallaxScrolling,
            bool parallaxPlus,
            bool fullWidth,
            IDictionary<string, IDictionary<string, string>> localizedHtml = null,
            string blogTags = null,
            CancellationToken ct = default)
        {
            EnsureLicensed();

            var story = await _db.QualaraEasyCreatorStories().FirstOrDefaultAsync(s => s.Id == storyId, ct)
                ?? throw new InvalidOperationException($"EasyStory {storyId} not found");
            // A null document is replaced by an empty layout, so an empty story can still be
            // saved.
            doc ??= LayoutDocument.NewEmpty();

            // Without a working language the composer receives 0 as the language id.
            var storeLangId = _workContext.WorkingLanguage?.Id ?? 0;
            var (html, css) = await _layoutComposer.ComposeAsync(doc, parallaxScrolling, parallaxPlus, storeLangId, previewStage: null, localizedHtml: localizedHtml, scope: "-s" + storyId, fullWidth: fullWidth, ct: ct);

            // The serialized document is what RebakeStoryAsync parses later, so it must round-trip
            // through LayoutJsonIo.
            story.LayoutJson = LayoutJsonIo.Serialize(doc);
            story.ParallaxScrolling = parallaxScrolling;
            story.ParallaxPlus = parallaxPlus;
            story.FullWidth = fullWidth;
            story.HtmlCache = html;
            story.CssCache = css;
            if (story.StoryType == StoryType.Blog && blogTags != null)
                story.Tags = blogTags;
            story.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);

            _logger.LogInformation("QUALARA.EasyCreator: EasyStory {Id} layout saved (parallax={Parallax}, html={HtmlLen}b)",
                storyId, parallaxScrolling, story.HtmlCache?.Length ?? 0);
        }

        /// <summary>
        /// Builds a per-panel localized-HTML map from the saved panel rows by reading
        /// each panel's <c>Html</c> localized property directly from <c>LocalizedProperty</c>.
        /// Languages without a translation fall back to the panel's default HTML.
        /// </summary>
        public async Task<IDictionary<string, IDictionary<string, string>>> BuildBakeMapFromStoreAsync(int storyId, CancellationToken ct = default)
        {
            // Result maps a panel NodeKey to HTML per lower-case language SEO code; it stays empty
            // when only one language exists or the story has no panels.
            var map = new Dictionary<string, IDictionary<string, string>>(StringComparer.Ordinal);
            var langs = _languageService.GetAllLanguages();
            if (langs.Count <= 1) // only default language; nothing to bake
                return map;

            var panels = await _db.QualaraEasyCreatorPanels()
                .AsNoTracking()
                .Where(p => p.StoryId == storyId)
                .ToListAsync(ct);

            if (panels.Count == 0)
                return map;

            var panelIds = panels.Select(p => p.Id).ToList();
            // One query loads all visible Html translations for the story's panels; hidden rows
            // are left out and so fall back to the default HTML.
            var translations = await _db.LocalizedProperties
                .AsNoTracking()
                .Where(p => p.LocaleKeyGroup == "EasyPanel"
                    && p.LocaleKey == "Html"
                    && panelIds.Contains(p.EntityId)
                    && !p.IsHidden)
                .ToListAsync(ct);

            foreach (var panel in panels)
            {
                var defaultHtml = panel.Html ?? string.Empty;
                var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var l in langs)
                {
                    var code = l.UniqueSeoCode.ToLowerInvariant();
                    // The match is made in memory per panel and language over the loaded rows.
                    var row = translations.FirstOrDefault(r => r.EntityId == panel.Id && r.LanguageId == l.Id);
                    var value = row?.LocaleValue;
                    // An empty translation counts as missing, so "" falls back to the panel's own
                    // Html.
                    byCode[code] = string.IsNullOrEmpty(value) ? defaultHtml : value;
                }
                // Panels sharing a NodeKey overwrite each other; the last one in the loaded list
                // wins.
                map[panel.NodeKey] = byCode;
            }

            return map;
        }

        public async Task RebakeStoryAsync(int storyId, CancellationToken ct = default)
        {
            var story = await _db.QualaraEasyCreatorStories().FirstOrDefaultAsync(s => s.Id == storyId, ct);
            // Stories without a stored layout, such as canvas or slot stories, are left untouched.
            if (story == null || string.IsNullOrEmpty(story.LayoutJson))
                return;

            var doc = LayoutJsonIo.Parse(story.LayoutJson);
            var map = await BuildBakeMapFromStoreAsync(storyId, ct);
            // The stored parallax and width flags are reused, and null blogTags keeps the existing
            // tags. This path goes through SaveLayoutAsync, so it throws when licensing is not
            // operational.
            await SaveLayoutAsync(storyId, doc, story.ParallaxScrolling, story.ParallaxPlus, story.FullWidth, localizedHtml: map, blogTags: null, ct: ct);
            _logger.LogInformation("QUALARA.EasyCreator: EasyStory {Id} re-baked after localization change", storyId);
        }

        /// <summary>
        /// Composes a layout for display only: nothing is saved, no license check runs and the
        /// scope is empty, so the CSS carries no per-story "-s{id}" suffix.
        /// </summary>
        public async Task<(string Html, string Css)> ComposeLayoutPreviewAsync(LayoutDocument doc, bool parallaxScrolling, bool parallaxPlus, string previewStage = null, bool fullWidth = false, IDictionary<string, IDictionary<string, string>> localizedHtml = null, CancellationToken ct = default)
        {
            doc ??= LayoutDocument.NewEmpty();
            var storeLangId = _workContext.WorkingLanguage?.Id ?? 0;
            return await _layoutComposer.ComposeAsync(doc, parallaxScrolling, parallaxPlus, storeLangId, previewStage: previewStage, localizedHtml: localizedHtml, scope: string.Empty, fullWidth: fullWidth, ct: ct);
        }

        /// <summary>
        /// Preview of a slot template that always emits all three viewport variants plus RwpCss. An
        /// unknown template returns two empty strings instead of throwing.
        /// </summary>
        public async Task<(string Html, string Css)> ComposePreviewAsync(string templateKey, IDictionary<string, IDictionary<string, string>> effectiveByViewport, CancellationToken ct = default)
        {
            var template = _templateProvider.Get(templateKey);
            if (template == null)
                return (string.Empty, string.Empty);

            effectiveByViewport ??= new Dictionary<string, IDictionary<string, string>>();

            // Cascade: tablet falls back to phone, desktop to tablet.
            var phoneEff = EffectiveValues(template, GetViewport(effectiveByViewport, "phone"));
            var tabletEff = EffectiveValues(template, GetViewport(effectiveByViewport, "tablet"), phoneEff);
            var desktopEff = EffectiveValues(template, GetViewport(effectiveByViewport, "desktop"), tabletEff);

            var phoneHtml = _renderer.SanitizeHtml(await ComposeAsync(template, phoneEff));
            var tabletHtml = _renderer.SanitizeHtml(await ComposeAsync(template, tabletEff));
            var desktopHtml = _renderer.SanitizeHtml(await ComposeAsync(template, desktopEff));

            var html = "<div class=\"ec-rwp ec-rwp--phone\">" + phoneHtml + "</div>"
                + "<div class=\"ec-rwp ec-rwp--tablet\">" + tabletHtml + "</div>"
                + "<div class=\"ec-rwp ec-rwp--desktop\">" + desktopHtml + "</div>";
            var css = _renderer.SanitizeCss(template.Css ?? string.Empty) + RwpCss;
            return (html, css);
        }

        /// <summary>
        /// Guard for the save paths; it throws before any entity is loaded or changed.
        /// </summary>
        private void EnsureLicensed()
        {
            if (!_licenseService.IsOperational())
                throw new InvalidOperationException("QUALARA.EasyCreator: licensing check failed.");
        }
    }
}
