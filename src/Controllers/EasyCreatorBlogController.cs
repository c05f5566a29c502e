/*
 * Builds the public blog listing: a paged list of published blog stories for the current store
 * that fall inside their publication window, optionally narrowed by a tag or a year-month key,
 * along with an archive and tag-cloud sidebar. The three actions all call BuildAsync. BuildAsync
 * builds one base query and passes it to BuildSidebarAsync before the month filter is added, so
 * the sidebar always covers the whole blog. It then pages either in memory (tag) or in the
 * database (otherwise) and turns each row into a summary item. EnsureSlugAsync can create and save
 * a missing slug, so rendering a listing may write to the database.
 */
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Extensions;
using QUALARA.EasyCreator.Models.Public;
using QUALARA.EasyCreator.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;
using Smartstore.Web.Controllers;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace QUALARA.EasyCreator.Controllers
{
    /// <summary>
    /// Public-Site-Blog-Listing: Übersicht aller veröffentlichten Blog-Einträge,
    /// gefiltert über StoryType.Blog, optional nach Tag oder Monat.
    /// </summary>
    public class EasyCreatorBlogController : PublicController
    {
        /// <summary>
        /// Shared by both paging branches; PageCount is derived from it.
        /// </summary>
        private const int PageSize = 10;

        private readonly SmartDbContext _db;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IMediaService _mediaService;
        private readonly IUrlService _urlService;
        /// <summary>
        /// Only its BlogActive flag is read; when it is off, every listing action returns 404.
        /// </summary>
        private readonly IEasyCreatorFeatures _features;

        public EasyCreatorBlogController(
            SmartDbContext db,
            IWorkContext workContext,
            IStoreContext storeContext,
            IMediaService mediaService,
            IUrlService urlService,
            IEasyCreatorFeatures features)
        {
            _db = db;
            _workContext = workContext;
            _storeContext = storeContext;
            _mediaService = mediaService;
            _urlService = urlService;
            _features = features;
        }

        public Task<IActionResult> List(int pagenumber = 1)
            => BuildAsync(pagenumber, null, null);

        public Task<IActionResult> BlogByTag(string tag, int pagenumber = 1)
            => BuildAsync(pagenumber, tag, null);

        /// <summary>
        /// The month value is expected in the same year-month shape the archive keys use. An
        /// unparseable value is ignored and the unfiltered list is shown with no heading.
        /// </summary>
        public Task<IActionResult> BlogByMonth(string month, int pagenumber = 1)
            => BuildAsync(pagenumber, null, month);

        /// <summary>
        /// Common body of the three actions. At most one of tag or month is non-null. A non-blank
        /// tag takes precedence and selects the in-memory branch.
        /// </summary>
        private async Task<IActionResult> BuildAsync(int page, string tag, string month)
        {
            if (!_features.BlogActive)
                return NotFound();

            // Clamps the page so the Skip offset below can never be negative.
            if (page < 1) page = 1;

            var storeId = _storeContext.CurrentStore.Id;
            // Captured once so both window bounds compare against the same instant.
            var now = System.DateTime.UtcNow;

            // A missing PublishFromUtc or PublishUntilUtc leaves that side of the window open.
            // Both bounds are inclusive.
            var query = _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .Where(s => s.StoryType == StoryType.Blog && s.IsPublished)
                .Where(s => !s.PublishFromUtc.HasValue || s.PublishFromUtc <= now)
                .Where(s => !s.PublishUntilUtc.HasValue || s.PublishUntilUtc >= now)
                .ApplyStoreFilter(storeId);

            var model = new BlogListModel
            {
                PageIndex = page,
                PageSize = PageSize,
                ActiveTag = tag,
                ActiveMonth = month
            };

            // Sidebar (Archiv + Tags) ueber die bereinigte Basisquery.
            await BuildSidebarAsync(query, model);

            // Filled by exactly one of the two branches below.
            System.Collections.Generic.List<Row> pageRows;

            // Tag-Filter: alle Zeilen projizieren und im Speicher filtern.
            if (!string.IsNullOrWhiteSpace(tag))
            {
                // Tags is stored as a single string that is parsed in code, so this branch loads
                // every matching row into memory, including the cached HTML and CSS, before
                // filtering.
                var rows = await query
                    .OrderByDescending(s => s.BlogPublishedOnUtc ?? s.CreatedOnUtc)
                    .Select(s => new Row
                    {
                        Id = s.Id,
                        Title = s.Title,
                        SystemName = s.SystemName,
                        Excerpt = s.Excerpt,
                        HtmlCache = s.HtmlCache,
                        CssCache = s.CssCache,
                        Tags = s.Tags,
                        FeaturedMediaFileId = s.FeaturedMediaFileId,
                        PublishedOn = s.BlogPublishedOnUtc ?? s.CreatedOnUtc
                    })
                    .ToListAsync();

                var filtered = rows.FilterByTag(r => r.Tags, tag).ToList();
                model.TotalCount = filtered.Count;
                // For example, 23 matches give Ceiling(2.3) = 3 pages. Zero matches still report
                // one page because of Max.
                model.PageCount = System.Math.Max(1, (int)System.Math.Ceiling(filtered.Count / (double)PageSize));

                // A page past the last one yields an empty list rather than an error.
                pageRows = filtered.Skip((page - 1) * PageSize).Take(PageSize).ToList();
                // Shows the tag's stored spelling from the first matching row by comparing slugs
                // without regard to case. If nothing matches, the raw tag from the URL is shown.
                model.Heading = filtered.SelectMany(r => BlogTextExtensions.ParseTags(r.Tags))
                                        .FirstOrDefault(t => BlogTextExtensions.SlugifyTag(t).EqualsNoCase(tag)) ?? tag;
            }
            else
            {
                // Monats-Filter: Range ueber das Veroeffentlichungsdatum.
                if (TryParseMonth(month, out var from, out var to))
                {
                    // Half-open range from the first of the month up to, but not including, the
                    // first of the next month. This way the last moments of the month are kept and
                    // the next month's first instant is excluded.
                    query = query.Where(s => (s.BlogPublishedOnUtc ?? s.CreatedOnUtc) >= from
                                          && (s.BlogPublishedOnUtc ?? s.CreatedOnUtc) < to);
                    // Heading is set only when the month parses, using the current culture's month
                    // name.
                    model.Heading = from.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
                }

                // Ordering must come before Skip and Take so pages are stable and non-overlapping.
                query = query.OrderByDescending(s => s.BlogPublishedOnUtc ?? s.CreatedOnUtc);
                // Counted after the month filter, so paging reflects only that month.
                model.TotalCount = await query.CountAsync();
                model.PageCount = System.Math.Max(1, (int)System.Math.Ceiling(model.TotalCount / (double)PageSize));

                // Projection runs after paging, so only the current page's rows are fetched.
                pageRows = await query
                    .Skip((page - 1) * PageSize)
                    .Take(PageSize)
                    .Select(s => new Row
                    {
                        Id = s.Id,
                        Title = s.Title,
                        SystemName = s.SystemName,
                        Excerpt = s.Excerpt,
                        HtmlCache = s.HtmlCache,
                        CssCache = s.CssCache,
                        Tags = s.Tags,
                        FeaturedMediaFileId = s.FeaturedMediaFileId,
                        PublishedOn = s.BlogPublishedOnUtc ?? s.CreatedOnUtc
                    })
                    .ToListAsync();
            }

            // Each item may trigger a slug lookup or save and a media lookup. These are awaited
            // one after another.
            foreach (var r in pageRows)
            {
                // An empty title falls back to the system name, then to "#" plus the id.
                var item = new BlogSummaryItem
                {
                    Id = r.Id,
                    Title = r.Title.NullEmpty() ?? r.SystemName.NullEmpty() ?? ("#" + r.Id),
                    Excerpt = BlogTextExtensions.GetExcerptOrAuto(r.Excerpt, r.HtmlCache, 320),
                    PublishedOn = r.PublishedOn,
                    SeName = await EnsureSlugAsync(r),
                    Tags = BlogTextExtensions.ParseTags(r.Tags)
                        .Select(t => new BlogTagItem { Name = t, Slug = BlogTextExtensions.SlugifyTag(t) })
                        .ToList()
                };

                // Only positive ids are looked up. A file that is not found leaves ImageUrl null
                // through the null-conditional call.
                if (r.FeaturedMediaFileId.HasValue && r.FeaturedMediaFileId > 0)
                {
                    var m = await _mediaService.GetFileByIdAsync(r.FeaturedMediaFileId.Value);
                    item.ImageUrl = m?.GetUrl();
                }

                // Falls back to the first image found in the cached HTML or CSS.
                if (item.ImageUrl == null)
                    item.ImageUrl = BlogTextExtensions.ExtractFirstImageUrl(r.HtmlCache, r.CssCache);
                model.Items.Add(item);
            }

            // The view name is explicit so BlogByTag and BlogByMonth render the same List view.
            return View("List", model);
        }

        /// <summary>
        /// SEO-Slug der Story ueber den UrlService aufloesen. Fehlt er, wird er
        /// aus Titel bzw. Systemname erzeugt und gespeichert.
        /// </summary>
        private async Task<string> EnsureSlugAsync(Row r)
        {
            // Looks up the active slug for entity name EasyStory with language id 0.
            var slug = await _urlService.GetActiveSlugAsync(r.Id, nameof(EasyStory), 0);
            if (!string.IsNullOrEmpty(slug))
                return slug;

            // The tracked entity is loaded only when no slug exists. If the story has been deleted
            // in the meantime, null is returned.
            var entity = await _db.QualaraEasyCreatorStories().FindByIdAsync(r.Id);
            if (entity is null)
                return null;

            // Note the id fallback here is "blog-" plus id, unlike the "#" used for the display
            // title.
            var baseName = r.Title.NullEmpty() ?? r.SystemName.NullEmpty() ?? ("blog-" + r.Id);
            var result = await _urlService.SaveSlugAsync(entity, baseName);
            // Persists whatever SaveSlugAsync staged on the context. It runs once per story
            // lacking a slug.
            await _db.SaveChangesAsync();

            // If the save result carries no slug, it asks the UrlService again.
            return result.Slug.NullEmpty()
                   ?? await _urlService.GetActiveSlugAsync(r.Id, nameof(EasyStory), 0);
        }

        /// <summary>
        /// Archiv (Monatsliste mit Story-Zahlen) und Tag-Cloud ueber die
        /// bereits gefilterte Basisquery.
        /// </summary>
        private async Task BuildSidebarAsync(IQueryable<EasyStory> baseQuery, BlogListModel model)
        {
            // ---- Archiv ----
            var dates = await baseQuery
                .Select(s => s.BlogPublishedOnUtc ?? s.CreatedOnUtc)
                .ToListAsync();

            // Groups publication dates by year and month in memory, newest first.
            var groups = dates
                .GroupBy(d => new { d.Year, d.Month })
                .OrderByDescending(g => g.Key.Year)
                .ThenByDescending(g => g.Key.Month);

            foreach (var g in groups)
            {
                // Because groups arrive in descending year order, years are appended newest first,
                // and each year's months are appended in descending order.
                var year = model.Archive.FirstOrDefault(y => y.Year == g.Key.Year);
                if (year == null)
                {
                    year = new BlogArchiveYear { Year = g.Key.Year };
                    model.Archive.Add(year);
                }

                // The key is year, dash, month number without zero padding. TryParseMonth reads it
                // back with int.TryParse. The label is the month name in the current culture.
                year.Months.Add(new BlogArchiveMonth
                {
                    Key = g.Key.Year + "-" + g.Key.Month,
                    Label = new System.DateTime(g.Key.Year, g.Key.Month, 1)
                               .ToString("MMMM", System.Globalization.CultureInfo.CurrentCulture),
                    Count = g.Count()
                });
            }

            // ---- Tags: Vorkommen je Story zaehlen, nicht je Zeichenkette ----
            var tagSource = await baseQuery
                .Where(s => s.Tags != null && s.Tags != "")
                .Select(s => s.Tags)
                .ToListAsync();

            // Maps each slug to the display name and the number of stories carrying it.
            var tally = new System.Collections.Generic.Dictionary<string, (string name, int count)>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var raw in tagSource)
            {
                // DistinctBy on the slug is what limits each story to one count per tag.
                foreach (var t in BlogTextExtensions.ParseTags(raw).DistinctBy(BlogTextExtensions.SlugifyTag))
                {
                    var slug = BlogTextExtensions.SlugifyTag(t);
                    // Tags whose slug is empty never reach the cloud.
                    if (slug.Length == 0) continue;

                    // Keyed by slug, case-insensitive, so "Summer Sale" and "summer sale" merge
                    // into one entry; the first spelling seen is kept as the display name. Each
                    // story adds one per slug, however often it lists the tag.
                    tally[slug] = tally.TryGetValue(slug, out var e)
                        ? (e.name, e.count + 1)
                        : (t, 1);
                }
            }

            // Keeps the 30 most used tags, with ties broken by display name in ascending order.
            model.Tags = tally
                .Select(kv => new BlogTagItem { Name = kv.Value.name, Slug = kv.Key, Count = kv.Value.count })
                .OrderByDescending(t => t.Count)
                .ThenBy(t => t.Name)
                .Take(30)
                .ToList();
        }

        /// <summary>
        /// Accepts exactly two dash-separated integers, year then month. On success it returns a
        /// UTC range from the month start to the next month start. On any failure both outputs stay
        /// default and false is returned.
        /// </summary>
        private static bool TryParseMonth(string month, out System.DateTime from, out System.DateTime to)
        {
            from = default;
            to = default;

            if (string.IsNullOrWhiteSpace(month))
                return false;

            var parts = month.Split('-');
            if (parts.Length != 2)
                return false;

            if (!int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var monthNum))
                return false;

            // These bounds keep the DateTime constructor below from throwing. For example, a value
            // such as "12-13" fails here because the year is under 1900.
            if (monthNum < 1 || monthNum > 12 || year < 1900 || year > 3000)
                return false;

            // The range is marked as UTC so it matches the Utc columns it is compared against.
            from = new System.DateTime(year, monthNum, 1, 0, 0, 0, System.DateTimeKind.Utc);
            to = from.AddMonths(1);
            return true;
        }

        /// <summary>Flache Zeile fuer die List-Projektion, gemeinsam fuer
        /// den Tag-Filter und die Standardansicht.</summary>
        private sealed class Row
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string SystemName { get; set; }
            public string Excerpt { get; set; }
            public string HtmlCache { get; set; }
            public string CssCache { get; set; }
            /// <summary>
            /// Raw tag string, parsed by BlogTextExtensions.ParseTags when items and headings are
            /// built.
            /// </summary>
            public string Tags { get; set; }
            public int? FeaturedMediaFileId { get; set; }
            /// <summary>
            /// Already resolved to BlogPublishedOnUtc, or CreatedOnUtc when that is null, which is
            /// the same value used for ordering and month filtering.
            /// </summary>
            public System.DateTime PublishedOn { get; set; }
        }
    }
}
