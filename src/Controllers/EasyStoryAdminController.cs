/*
 * Serves the admin pages for stories: a filtered, paged list split into a stories tab and a blog
 * tab, plus create and edit forms. Before any action runs, OnActionExecuting replaces the result
 * with a shared disabled page when the plugin, stories, or (for blog scope) blog feature is
 * switched off. Edit adds the same blog check based on the loaded story's type. List keeps the
 * last filter per scope in the session and restores it by redirecting. Create and Edit copy form
 * values onto the entity through MapToEntity, then store it and its page slug through the story
 * service.
 */
using System.Text.Json;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Extensions;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Licensing;
using QUALARA.EasyCreator.Services.Templates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.ComponentModel;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;

#nullable enable

namespace QUALARA.EasyCreator.Controllers;

/// <summary>
/// Admin-Controller für die Storyblok-Templates/Widget-Zonen:
/// EasyStories = CRUD, Editor = block-basierter JSON-Editor.
/// </summary>
[Route("[area]/crseasycreator/story/{action=index}/{id?}")]
// Guard gegen Formular-Flooding: ohne Limit würden beliebig viele Formularfelder verarbeitet.
[RequestFormLimits(ValueCountLimit = 32768)]
public partial class EasyStoryAdminController : AdminController
{
    // Max. verschachtelungs-tiefe für Block-Bäume.
    private const int MaxDepth = 4;
    /// <summary>
    /// Injected services. The story service does the writes, while _db is used for direct read-only
    /// tag queries.
    /// </summary>
    private readonly IEasyStoryService _storyService;
    private readonly IEasyTemplateProvider _templateProvider;
    private readonly IEasyLayoutTemplateStore _templateStore;
    private readonly ITemplatePackageService _templatePackage;
    private readonly SmartDbContext _db;
    private readonly ILanguageService _languageService;
    private readonly ILocalizedEntityService _localizedEntityService;
    private readonly Smartstore.Core.Configuration.ISettingFactory _settingFactory;
    private readonly IMediaService _mediaService;
    private readonly IBlogFeatureGate _blogGate;
    // Feature-Gates: ein deaktiviertes Feature zeigt eine einheitliche „deaktiviert"-Seite statt seiner Inhalte.
    private readonly IEasyCreatorFeatures _features;

    // Dummy-Keys für die Stories-Lokalisierung.
    private const string EntityStoryIdKey = "QUALARA.EasyCreator.StoryId";
    private const string EntityStoryZoneKey = "QUALARA.EasyCreator.WidgetZone";

    public EasyStoryAdminController(
        IEasyStoryService storyService,
        IEasyTemplateProvider templateProvider,
        IEasyLayoutTemplateStore templateStore,
        ITemplatePackageService templatePackage,
        SmartDbContext db,
        ILanguageService languageService,
        ILocalizedEntityService localizedEntityService,
        Smartstore.Core.Configuration.ISettingFactory settingFactory,
        IMediaService mediaService,
        IBlogFeatureGate blogGate,
        IEasyCreatorFeatures features)
    {
        _storyService = storyService;
        _templateProvider = templateProvider;
        _templateStore = templateStore;
        _templatePackage = templatePackage;
        _db = db;
        _languageService = languageService;
        _localizedEntityService = localizedEntityService;
        _settingFactory = settingFactory;
        _mediaService = mediaService;
        _blogGate = blogGate;
        _features = features;
    }

    #region Feature-Gates

    /// <summary>
    /// Checks run from the broadest switch to the narrowest. Setting context.Result short-circuits
    /// the action, so a disabled feature never reaches List, Create or Edit.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Haupt-Schalter: ist das Plugin selbst aus, hier gar nichts tun.
        if (!_features.PluginActive)
        {
            context.Result = InactiveView("Feature.PluginInactiveTitle", "Feature.PluginInactiveBody");
            return;
        }

        // Stories-Schalter aus → die Verwaltung ist nicht nutzbar.
        if (!_features.StoriesActive)
        {
            context.Result = InactiveView("Feature.StoriesDisabledTitle", "Feature.StoriesDisabledBody");
            return;
        }

        // Blog-Action (scope=blog) bei deaktiviertem Blog: ebenso sperren.
        var scope = context.RouteData.Values["scope"]
                    ?? context.HttpContext.Request.Query["scope"].ToString();
        // Query["scope"].ToString() yields an empty string when the parameter is absent, so only
        // an explicit "blog" scope, in any casing, triggers this gate.
        if (string.Equals(Convert.ToString(scope), "blog", StringComparison.OrdinalIgnoreCase)
            && !_features.BlogActive)
        {
            context.Result = InactiveView("Feature.BlogDisabledTitle", "Feature.BlogDisabledBody");
            return;
        }

        // Runs only when every gate passed, so the base admin handling never sees requests that
        // were already answered with the disabled page.
        base.OnActionExecuting(context);
    }

    /// <summary>Blog-Story bei deaktiviertem Blog? (Edit/Save liefern dann die „deaktiviert"-Seite statt des Editors.)</summary>
    private IActionResult? BlockIfStoryFeatureOff(EasyStory story)
    {
        // Returns null to let the caller continue. Callers test it with `is { } storyGate` and
        // return the view only when it is non-null.
        if (story != null && story.StoryType == StoryType.Blog && !_features.BlogActive)
            return InactiveView("Feature.BlogDisabledTitle", "Feature.BlogDisabledBody");
        return null;
    }

    /// <summary>
    /// The short keys are prefixed with the plugin's resource namespace, and the shared
    /// "EcInactive" view reads the two ViewBag entries.
    /// </summary>
    private ViewResult InactiveView(string titleKey, string bodyKey)
    {
        ViewBag.EcInactiveTitle = T("Plugins.QUALARA.EasyCreator." + titleKey);
        ViewBag.EcInactiveBody = T("Plugins.QUALARA.EasyCreator." + bodyKey);
        return View("EcInactive");
    }

    #endregion

    #region Stories (CRUD-Liste im AdminKit-Pattern)

    public IActionResult Index() => RedirectToAction(nameof(List));

    public async Task<IActionResult> List(string? q = null, string? type = null, string? published = null, string? zone = null, string? scope = null, int page = 1)
    {
        // „scope": stories (alle Nicht-Blog-Templates) | blog (nur Blog) — eine gemeinsame Action für beide Listen.
        var isBlog = string.Equals(scope, "blog", StringComparison.OrdinalIgnoreCase);
        // Any scope other than "blog", including null, is normalised to "stories", so each scope
        // has its own session key and filter memory.
        scope = isBlog ? "blog" : "stories";
        var sessionKey = "EcStoryFilter_" + scope;

        // Filter in der Sitzung merken:
        // - reset → gemerkte Filter löschen; expliziter Querystring → in der Sitzung merken.
        // - sonst ohne Querystring öffnen → letzte Einstellungen aus der Sitzung wiederherstellen.
        var hasExplicitFilter = Request.Query.ContainsKey("q") || Request.Query.ContainsKey("type")
            || Request.Query.ContainsKey("published") || Request.Query.ContainsKey("zone") || Request.Query.ContainsKey("page");

        // If reset is present, the stored filter is dropped and nothing new is saved, even when
        // filter parameters come along in the same request.
        if (Request.Query.ContainsKey("reset"))
        {
            HttpContext.Session.Remove(sessionKey);
        }
        else if (hasExplicitFilter)
        {
            HttpContext.Session.SetString(sessionKey, JsonSerializer.Serialize(new StoryListFilterState
            {
                Q = q,
                Type = type,
                Published = published,
                Zone = zone,
                Page = page
            }));
        }
        else
        {
            var raw = HttpContext.Session.GetString(sessionKey);
            if (!string.IsNullOrEmpty(raw))
            {
                // Restoring redirects with q, type, published, zone and page in the query. On the
                // next request hasExplicitFilter is true, so this branch does not loop.
                var saved = JsonSerializer.Deserialize<StoryListFilterState>(raw);
                // A saved state with no text filters and page 1 triggers no redirect, and the
                // unfiltered list is shown.
                if (saved != null && (saved.Q.HasValue() || saved.Type.HasValue() || saved.Published.HasValue()
                    || saved.Zone.HasValue() || saved.Page > 1))
                {
                    return RedirectToAction(nameof(List), new { scope, q = saved.Q, type = saved.Type, published = saved.Published, zone = saved.Zone, page = saved.Page });
                }
            }
        }

        // Loads every story and filters in memory, which the tab counts below need anyway.
        var all = await _storyService.ListAsync(null, true);

        // scope zuerst, dann die freien Filter — die Tab-Zähler kommen anschließend aus der Gesamtliste.
        IEnumerable<EasyStory> scoped = isBlog ? all.Where(s => s.StoryType == StoryType.Blog) : all.Where(s => s.StoryType != StoryType.Blog);
        IEnumerable<EasyStory> query = scoped;

        if (!string.IsNullOrWhiteSpace(q))
        {
            var needle = q.Trim();
            query = query.Where(s =>
                (!string.IsNullOrEmpty(s.Title) && s.Title.Contains(needle, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(s.SystemName) && s.SystemName.Contains(needle, StringComparison.OrdinalIgnoreCase)));
        }
        // The type filter only applies in the stories scope and never selects Blog. An unparsable
        // type leaves the list unfiltered rather than empty.
        if (!isBlog && !string.IsNullOrWhiteSpace(type) && Enum.TryParse<StoryType>(type, true, out var typeEnum) && typeEnum != StoryType.Blog)
            query = query.Where(s => s.StoryType == typeEnum);
        // Only the exact strings "1" and "0" filter; any other value shows published and
        // unpublished alike.
        if (published == "1")
            query = query.Where(s => s.IsPublished);
        else if (published == "0")
            query = query.Where(s => !s.IsPublished);
        if (!string.IsNullOrWhiteSpace(zone))
        {
            var zoneNeedle = zone.Trim();
            // Zones are stored as a comma-separated string, so matching is an exact,
            // case-insensitive comparison against each trimmed entry, not a substring search.
            query = query.Where(s => (s.WidgetZones ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(zoneNeedle, StringComparer.OrdinalIgnoreCase));
        }

        var filtered = query.ToList();
        var total = filtered.Count;
        var pageSize = 20;
        // For example, 45 matches give Ceiling(2.25) = 3 pages. Zero matches still give 1 page, so
        // the clamp below never produces page 0.
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        if (page < 1) page = 1;
        // A requested page 5 with 3 pages becomes 3. Skip then takes (3 - 1) * 20 = 40, leaving
        // the last 5 items.
        if (page > totalPages) page = totalPages;

        var pageItems = filtered.Skip((page - 1) * pageSize).Take(pageSize).ToList();

        // Filter-Dropdown nennt alle in den Templates des Scopes benutzten Zonen.
        var allZones = scoped
            .SelectMany(s => (s.WidgetZones ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var model = new StoryListModel
        {
            Items = pageItems,
            Page = page,
            PageSize = pageSize,
            TotalCount = total,
            Q = q,
            Type = type,
            Published = published,
            Zone = zone,
            Scope = scope,
            // Tab-Zähler werden bewusst NICHT an den aktiven Such-/Typ-Filter gekoppelt.
            StoriesTabCount = all.Count(s => s.StoryType != StoryType.Blog),
            BlogTabCount = all.Count(s => s.StoryType == StoryType.Blog),
            AllZones = allZones,
            ViewCounts = await LoadStoryViewCountsAsync(pageItems.Select(s => s.Id).ToList()),
        };

        return View(model);
    }

    /// <summary>Alle Blog-Story-Tags — Basis für die Kategorien-Übersicht.</summary>
    private async Task<List<string>> GetAllBlogTagsAsync()
        => (await _db.QualaraEasyCreatorStories().AsNoTracking()
            .Where(s => s.StoryType == StoryType.Blog && s.Tags != null && s.Tags != "")
            .Select(s => s.Tags!)
            .ToListAsync())
            .SelectMany(t => t.ParseTags())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public async Task<IActionResult> Create(string? type = null)
    {
        await Task.CompletedTask;
        ViewBag.BlogUnlocked = _blogGate.IsUnlocked();
        var vm = new EasyStoryModel { IsPublished = true, Priority = 0 };
        // A type from the query preselects the story type in the form. A missing or unparsable
        // value keeps the model's default type.
        if (Enum.TryParse<StoryType>(type, true, out var t))
            vm.StoryType = t;
        return View("CreateOrEdit", vm);
    }

    [HttpPost]
    public async Task<IActionResult> Create(EasyStoryModel model)
    {
        if (!ModelState.IsValid)
            return View("CreateOrEdit", model);

        var story = new EasyStory();
        MapToEntity(model, story);

        await _storyService.CreateAsync(story);
        await _storyService.SavePageSlugAsync(story, model.SeName);

        NotifySuccess(T("Admin.Common.DataSuccessfullySaved"));
        return RedirectToAction(nameof(Editor), new { id = story.Id });
    }

    public async Task<IActionResult> Edit(int id)
    {
        var story = await _storyService.GetByIdAsync(id);
        if (story == null) return NotFound();
        if (BlockIfStoryFeatureOff(story) is { } storyGate) return storyGate;

        var model = story.Map<EasyStoryModel>();
        // The stored comma-separated zones become an array for the form. Surrounding spaces are
        // trimmed and empty entries are dropped.
        model.WidgetZones = (story.WidgetZones ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        model.StoryType = story.StoryType;
        // The slug is read separately through the story service and put into the model after
        // mapping.
        model.SeName = await _storyService.GetPageSlugAsync(story.Id);
        ViewBag.BlogUnlocked = _blogGate.IsUnlocked();
        return View("CreateOrEdit", model);
    }

    [HttpPost]
    public async Task<IActionResult> Edit(EasyStoryModel model)
    {
        if (!ModelState.IsValid)
            return View("CreateOrEdit", model);

        // The entity is reloaded by the posted id, so a story deleted in the meantime yields
        // NotFound instead of a new record.
        var story = await _storyService.GetByIdAsync(model.Id);
        if (story == null) return NotFound();
        if (BlockIfStoryFeatureOff(story) is { } storyGate) return storyGate;

        // StoryType bleibt beim Editieren fest (Typ-Wechsel zerstört evtl. Block-Inhalte).
        // MapToEntity copies the type from the model and judges the widget zones by it, so the
        // stored type is put into the model first.
        model.StoryType = story.StoryType;
        MapToEntity(model, story);

        await _storyService.UpdateAsync(story);
        await _storyService.SavePageSlugAsync(story, model.SeName);

        NotifySuccess(T("Admin.Common.DataSuccessfullySaved"));
        // Redirects back to the edit form (post-redirect-get), so a browser refresh does not
        // submit the form again.
        return RedirectToAction(nameof(Edit), new { id = story.Id });
    }

    /// <summary>
    /// Copies every editable field from the form model onto the entity. Widget zones and targets
    /// are kept only for types that render as widgets; for all other types they are set to null.
    /// </summary>
    private static void MapToEntity(EasyStoryModel model, EasyStory story)
    {
        story.SystemName = model.SystemName;
        story.Title = model.Title;
        story.StoryType = model.StoryType;
        story.Priority = model.Priority;
        story.IsPublished = model.IsPublished;
        story.PublishFromUtc = model.PublishFromUtc;
        story.PublishUntilUtc = model.PublishUntilUtc;
        story.LimitedToStores = model.LimitedToStores;
        story.SubjectToAcl = model.SubjectToAcl;
        story.TemplateKey = model.TemplateKey;
        // WidgetZone+Targets: nur relevant für den Standard-Typ, Slider, Container und Page (als RenderAsWidget).
        // Bei eigenständigen Pages (RenderAsWidget=false) → löschen.
        bool widgetRelevant =
               model.StoryType == default(StoryType)
            || model.StoryType == StoryType.Slider
            || model.StoryType == StoryType.Container
            || model.StoryType == StoryType.Page && model.RenderAsWidget;
        // Blank zone entries are dropped and the rest trimmed, so { " a ", "", "b" } is stored as
        // "a,b". An empty or null array stores null.
        story.WidgetZones = widgetRelevant && model.WidgetZones is { Length: > 0 }
            ? string.Join(',', model.WidgetZones.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()))
            : null;
        story.Targets = widgetRelevant && !string.IsNullOrWhiteSpace(model.Targets) ? model.Targets.Trim() : null;
        story.HtmlId = model.HtmlId;
        story.BodyCssClass = model.BodyCssClass;
        story.IncludeInSitemap = model.IncludeInSitemap;
        story.RenderAsWidget = model.RenderAsWidget;
        story.MetaTitle = model.MetaTitle;
        story.MetaDescription = model.MetaDescription;
        story.MetaKeywords = model.MetaKeywords;
        story.Excerpt = model.Excerpt;
        story.BlogPublishedOnUtc = model.BlogPublishedOnUtc;
    }

    #endregion
}
