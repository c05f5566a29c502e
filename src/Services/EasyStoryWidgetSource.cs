/*
 * Supplies storefront zone widgets for published EasyStory records. GetWidgetsAsync loads stories
 * whose publish window covers the current UTC time and whose zone list holds the requested zone,
 * and keeps those whose target path patterns fit the request. It also adds the story assigned to
 * the current product or category page through generic attributes. Each surviving story counts an
 * impression and then becomes either a view component widget, when its cached body has catalog
 * blocks, or a prebuilt HTML widget with stylesheet, inline CSS, wrapper, admin edit link and
 * runtime scripts. Per-request state lives in HttpContext.Items and the admin flag field; compiled
 * regexes and the static version string are process-wide statics.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Components;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Catalog;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Html;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Common;
using Smartstore.Core.Data;
using Smartstore.Core.Identity;
using Smartstore.Core.Seo.Routing;
using Smartstore.Core.Stores;
using Smartstore.Core.Widgets;
using Smartstore.Core.Content.Media;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using Smartstore.Core;

namespace QUALARA.EasyCreator.Services
{
	/// <summary>Renders EasyStory stored fragments as zone widgets (front area).</summary>
	public class EasyStoryWidgetSource : IWidgetSource
	{
		private readonly SmartDbContext _db;
		private readonly IStoreContext _storeContext;
		private readonly IWorkContext _workContext;
		private readonly IEasyStoryRenderer _renderer;
		private readonly IMediaService _mediaService;
		private readonly Smartstore.Core.Security.IPermissionService _permissionService;
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly IEasyCreatorFeatures _features;
		private readonly IStoryImpressionCounter _impressions;
		/// <summary>
		/// Holds the backend-permission result for this instance so the permission service is asked
		/// at most once; null means not yet checked.
		/// </summary>
		private bool? _isAdminCache;

		public EasyStoryWidgetSource(
			SmartDbContext db,
			IStoreContext storeContext,
			IWorkContext workContext,
			IEasyStoryRenderer renderer,
			IMediaService mediaService,
			Smartstore.Core.Security.IPermissionService permissionService,
			IHttpContextAccessor httpContextAccessor,
			IEasyCreatorFeatures features,
			IStoryImpressionCounter impressions)
		{
			_db = db;
			_storeContext = storeContext;
			_workContext = workContext;
			_renderer = renderer;
			_mediaService = mediaService;
			_permissionService = permissionService;
			_httpContextAccessor = httpContextAccessor;
			_features = features;
			_impressions = impressions;
		}

		public int Order => 100;

		// Assembly version + file write time: changes on every module deploy/update.
		private static readonly string _staticVersion = BuildStaticVersion();
		// Target pattern -> compiled regex (patterns rarely change at runtime).
		private static readonly ConcurrentDictionary<string, Regex> _rxCache = new();

		private static string BuildStaticVersion()
		{
			try
			{
				var asm = typeof(EasyStoryWidgetSource).Assembly;
				var ver = asm.GetName().Version?.ToString() ?? "1";
				var loc = asm.Location;
				var stamp = System.IO.File.Exists(loc) ? System.IO.File.GetLastWriteTimeUtc(loc).Ticks.ToString("x") : "0";
				return ver + "-" + stamp;
			}
			catch
			{
				return DateTime.UtcNow.Ticks.ToString("x");
			}
		}

		private async Task<bool> IsAdminAsync()
		{
			// The first call awaits the check and stores it; later calls on the same instance
			// return the stored value for the instance's whole lifetime.
			if (_isAdminCache.HasValue)
				return _isAdminCache.Value;
			_isAdminCache = await _permissionService.AuthorizeAsync("system.accessbackend");
			return _isAdminCache.Value;
		}

		public async Task<IEnumerable<Widget>> GetWidgetsAsync(IWidgetZone zone, bool isPublicArea, object model = null)
		{
			// Admin-area rendering, a missing or blank zone name, or an inactive stories feature
			// all yield no widgets.
			if (!isPublicArea || string.IsNullOrWhiteSpace(zone?.Name))
				return Array.Empty<Widget>();
			if (!_features.StoriesActive)
				return Array.Empty<Widget>();

			var now = DateTime.UtcNow;
			// LIKE on the raw zone string is only a coarse prefilter: zone "footer" also hits a
			// list holding "footer_top", and a "%" or "_" in the name acts as a wildcard, so exact
			// membership is checked in memory next.
			var candidates = await _db.QualaraEasyCreatorStories()
				.AsNoTracking()
				.Where(x => x.IsPublished
					&& (x.PublishFromUtc == null || x.PublishFromUtc <= now)
					&& (x.PublishUntilUtc == null || x.PublishUntilUtc >= now)
					&& x.WidgetZones != null
					&& EF.Functions.Like(x.WidgetZones, "%" + zone.Name + "%"))
				.ToListAsync();

			// Exact zone membership.
			var selected = candidates
				.Where(s => s.GetWidgetZones().Contains(zone.Name, StringComparer.OrdinalIgnoreCase))
				.ToDictionary(s => s.Id, s => s);

			if (selected.Count > 0)
			{
				// Drop stories whose target path patterns do not match the current request.
				var paths = GetRequestPaths();
				// Keys are copied with ToList so entries can be removed from the dictionary while
				// looping.
				foreach (var id in selected.Keys.ToList())
				{
					if (!MatchesTargets(selected[id], paths))
						selected.Remove(id);
				}
			}

			// Story assigned to the current product or category page, shown in its assigned zone.
			var assigned = await GetEntityStoryAsync();
			// The assigned story bypasses the zone-list and target-pattern checks; only its
			// publish window is verified, and it is skipped if the zone filter already selected
			// it.
			if (assigned.HasValue
				&& string.Equals(assigned.Value.Zone, zone.Name, StringComparison.OrdinalIgnoreCase)
				&& !selected.ContainsKey(assigned.Value.StoryId))
			{
				var extra = await _db.QualaraEasyCreatorStories()
					.AsNoTracking()
					.FirstOrDefaultAsync(x => x.Id == assigned.Value.StoryId
						&& x.IsPublished
						&& (x.PublishFromUtc == null || x.PublishFromUtc <= now)
						&& (x.PublishUntilUtc == null || x.PublishUntilUtc >= now));
				if (extra != null)
					selected[extra.Id] = extra;
			}

			if (selected.Count == 0)
				return Array.Empty<Widget>();

			var widgets = new List<Widget>();
			// Priority, then Id, gives a stable order for equal priorities; Priority also becomes
			// the widget's Order.
			foreach (var s in selected.Values.OrderBy(x => x.Priority).ThenBy(x => x.Id))
			{
				// Counted before rendering, so both catalog and plain HTML stories register an
				// impression.
				await TryCountImpressionAsync(s.Id);

				// Catalog blocks are rendered per request by a view component.
				if (EasyBodyParser.HasCatalog(s.HtmlCache))
				{
					// Only the story id is passed; the view component renders the catalog content
					// on each request.
					widgets.Add(new ComponentWidget(typeof(EasyStoryWidgetViewComponent), new { storyId = s.Id })
					{
						Order = s.Priority,
						Key = $"qualara-easycreator-story-{s.Id}"
					});
					continue;
				}

				var html = await BuildHtmlAsync(s);
				widgets.Add(new HtmlWidget(html)
				{
					Order = s.Priority,
					Key = $"qualara-easycreator-story-{s.Id}"
				});
			}

			return widgets;
		}

		// Current storefront path(s). Localized routes are matched both in their localized form and
		// via the original (non-localized) path so patterns written without /de or /en work too.
		private string[] GetRequestPaths()
		{
			// Without an HttpContext the result is empty, which makes MatchesTargets reject every
			// story that has patterns.
			var http = _httpContextAccessor.HttpContext;
			if (http == null)
				return Array.Empty<string>();

			var list = new List<string>(2);
			try
			{
				var policy = http.GetUrlPolicy();
				if (policy != null)
				{
					// For example a localized "/de/shoes" adds "/de/shoes" and the original
					// "/shoes". Exceptions from the URL policy are swallowed and the raw
					// Request.Path is used instead.
					AddPath(list, policy.Path.Value);
					if (policy.IsLocalizedUrl)
						AddPath(list, policy.OriginalPath.Value);
				}
			}
			catch { }

			if (list.Count == 0)
				AddPath(list, http.Request.Path.Value);

			return list.ToArray();
		}

		private static void AddPath(List<string> list, string raw)
		{
			// Normalizes paths: trailing slashes removed, empty becomes "/", a missing leading
			// slash is added; e.g. "shoes/" becomes "/shoes" and "/" stays "/". Case-insensitive
			// duplicates are not added.
			var p = (raw ?? string.Empty).TrimEnd('/');
			if (p.Length == 0) p = "/";
			else if (p[0] != '/') p = "/" + p;
			if (!list.Contains(p, StringComparer.OrdinalIgnoreCase))
				list.Add(p);
		}

		private static bool MatchesTargets(EasyStory s, string[] paths)
		{
			// No patterns means the story shows on every path; otherwise one pattern matching one
			// path is enough. Patterns that fail to compile are skipped, so a story whose patterns
			// all fail never shows.
			var patterns = s.GetTargetPatterns().ToArray();
			if (patterns.Length == 0)
				return true;
			if (paths.Length == 0)
				return false;

			foreach (var pattern in patterns)
			{
				var rx = GetRegex(pattern);
				if (rx != null && paths.Any(rx.IsMatch))
					return true;
			}
			return false;
		}

		private static Regex GetRegex(string pattern)
		{
			// The cache is keyed by the raw pattern and also stores null for blank or invalid
			// patterns, so those are not retried on each request.
			return _rxCache.GetOrAdd(pattern, p =>
			{
				try
				{
					// For example " ~/shop/ " becomes "/shop"; without an anchor it matches
					// anywhere in the path, so "/de/shop/x" matches too.
					var expr = p.Trim().TrimStart('~').TrimEnd('/');
					if (expr.Length == 0)
						return null;
					// A leading "^" means "start of path"; the storefront path always starts with "/".
					if (expr.Length > 1 && expr[0] == '^' && expr[1] != '/')
						expr = "^/" + expr.Substring(1);
					return new Regex(expr, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
				}
				catch
				{
					return null;
				}
			});
		}

		// Counts storefront impressions once per request per story.
		// Admin/backend requests are excluded so editing a story does not inflate its counter.
		private async Task TryCountImpressionAsync(int storyId)
		{
			try
			{
				// Backend users are excluded so previewing or editing a story does not inflate its
				// counter.
				if (await IsAdminAsync())
					return;
				var http = _httpContextAccessor.HttpContext;
				if (http == null)
					return;

				const string countedCtxKey = "__qualara_ec_counted";
				HashSet<int> counted;
				// A missing entry, or one holding another type, is replaced by a fresh set shared
				// by later calls in the same request, so a story rendered in several zones counts
				// once.
				if (!http.Items.TryGetValue(countedCtxKey, out var raw) || raw is not HashSet<int>)
				{
					counted = new HashSet<int>();
					http.Items[countedCtxKey] = counted;
				}
				else
				{
					counted = (HashSet<int>)raw;
				}

				if (!counted.Add(storyId))
					return;

				var lang = _workContext.WorkingLanguage?.UniqueSeoCode?.ToLowerInvariant();
				// Bumps the total and, when a language code exists, a per-language counter such as
				// "Views.de".
				_impressions.Bump(storyId, "Views");
				if (!string.IsNullOrEmpty(lang))
					_impressions.Bump(storyId, "Views." + lang);
			}
			catch
			{
				// Statistics heuristic; never break rendering.
			}
		}

		// Story and zone assigned to the current product or category page, cached per request.
		private async Task<(int StoryId, string Zone)?> GetEntityStoryAsync()
		{
			var http = _httpContextAccessor.HttpContext;
			if (http == null) return null;

			const string entCtxKey = "__qualara_ec_entity_story";
			// The cached value may be null, so pages without an assignment query the database only
			// once per request.
			if (http.Items.TryGetValue(entCtxKey, out var obj))
				return obj as (int, string)?;

			(int, string)? result = null;
			var rv = http.Request.RouteValues;
			string keyGroup = null;
			int entityId = 0;

			// productId takes precedence over categoryId; non-numeric or non-positive ids are
			// ignored.
			if (rv.TryGetValue("productId", out var p) && int.TryParse(Convert.ToString(p), out var pid) && pid > 0)
			{ keyGroup = nameof(Smartstore.Core.Catalog.Products.Product); entityId = pid; }
			else if (rv.TryGetValue("categoryId", out var c) && int.TryParse(Convert.ToString(c), out var cid) && cid > 0)
			{ keyGroup = nameof(Smartstore.Core.Catalog.Categories.Category); entityId = cid; }

			if (keyGroup != null)
			{
				// Only store-neutral attributes (StoreId 0) are read.
				var attrs = await _db.GenericAttributes.AsNoTracking()
					.Where(a => a.KeyGroup == keyGroup && a.EntityId == entityId && a.StoreId == 0
						&& (a.Key == "QUALARA.EasyCreator.StoryId" || a.Key == "QUALARA.EasyCreator.WidgetZone"))
					.ToListAsync();

				if (int.TryParse(attrs.FirstOrDefault(a => a.Key == "QUALARA.EasyCreator.StoryId")?.Value, out var sid) && sid > 0)
				{
					var zone = attrs.FirstOrDefault(a => a.Key == "QUALARA.EasyCreator.WidgetZone")?.Value;
					// A blank zone attribute defaults to "breadcrumb_after"; a missing or
					// non-positive story id gives no assignment.
					result = (sid, string.IsNullOrWhiteSpace(zone) ? "breadcrumb_after" : zone);
				}
			}

			http.Items[entCtxKey] = result;
			return result;
		}

		private async Task<IHtmlContent> BuildHtmlAsync(EasyStory s)
		{
			// The renderer returns the body markup and its CSS for the working language.
			var (html, css) = await _renderer.BuildHtmlAsync(s.Id, _workContext.WorkingLanguage.Id);

			var isAdmin = await IsAdminAsync();
			var baseHref = _httpContextAccessor.HttpContext?.Request.PathBase.Value?.TrimEnd('/') ?? string.Empty;

			var sb = new System.Text.StringBuilder();
			// Every HTML story widget emits its own stylesheet link; the version query changes
			// when the assembly does, forcing browsers to refetch.
			sb.Append($"<link rel=\"stylesheet\" href=\"{baseHref}/Modules/QUALARA.EasyCreator/css/easycreator.css?v={_staticVersion}\" />");
			if (css.Length > 0)
				sb.Append($"<style data-qualara-easycreator=\"{s.Id}\">{css}</style>");
			// The wrapper carries the language code, the admin and full-width marker classes, and
			// an id and data attribute taken from the story id.
			sb.Append("<div class=\"qualara-easycreator-story ec-lang-" + _workContext.WorkingLanguage.UniqueSeoCode);
			if (isAdmin)
				sb.Append(" cc-is-admin");
			if (s.FullWidth)
				sb.Append(" ec-fullwidth");
			sb.Append("\" id=\"qualara-easycreator-" + s.Id + "\" data-story-id=\"" + s.Id + "\">");
			if (isAdmin)
				AppendAdminEditOverlay(sb, baseHref, s.Id, s.SystemName);
			sb.Append(html);
			sb.Append("</div>");

			// Scripts follow the wrapper so they load after the story markup.
			AppendRuntimeScripts(sb, s, html, baseHref);

			return new HtmlString(sb.ToString());
		}

		/// <summary>Runtime scripts of a story, also written by the story page.</summary>
		internal static void AppendRuntimeScripts(System.Text.StringBuilder sb, EasyStory s, string html, string baseHref)
		{
			// Runtime scripts, only when the story needs them.
			if (s.ParallaxScrolling || s.ParallaxPlus)
				sb.Append($"<script src=\"{baseHref}/Modules/QUALARA.EasyCreator/js/easycreator/parallax-runtime.js?v={_staticVersion}\"></script>");
			// The choice rests on ordinal substring checks of the rendered HTML, so the class name
			// appearing anywhere in the markup loads the script; parallax loads when either
			// parallax flag is set.
			if (html.Contains("ec-slider", StringComparison.Ordinal))
				sb.Append($"<script src=\"{baseHref}/Modules/QUALARA.EasyCreator/js/easycreator/ec-slider.js?v={_staticVersion}\"></script>");
			if (html.Contains("ec-catalog-ph", StringComparison.Ordinal) || html.Contains("data-ec-src", StringComparison.Ordinal))
				sb.Append($"<script src=\"{baseHref}/Modules/QUALARA.EasyCreator/js/easycreator/catalog-fit.js?v={_staticVersion}\"></script>");
		}

		/// <summary>Version query of the module's static files, also used by the story page.</summary>
		internal static string StaticVersion => _staticVersion;

		/// <summary>Admin-only corner button: opens this story in the EasyCreator editor (new tab).</summary>
		private static void AppendAdminEditOverlay(System.Text.StringBuilder sb, string baseHref, int storyId, string systemName)
		{
			// The editor link opens in a new tab; the system name is HTML-encoded before going
			// into the title.
			var url = $"{baseHref}/admin/crseasycreator/story/editor/{storyId}";
			var name = WebUtility.HtmlEncode(systemName ?? string.Empty);
			sb.Append("<a class=\"cc-edit-overlay\" href=\"" + url + "\" target=\"_blank\" rel=\"noopener\" ")
				.Append("title=\"Im Editor oeffnen: " + name + "\" ")
				.Append("aria-label=\"Im Editor oeffnen\">")
				.Append("<i class=\"fa fa-cog\" aria-hidden=\"true\"></i>")
				.Append("</a>");
		}

		// Image slider markup built from the story's slider configuration.
		private async Task<IHtmlContent> BuildSliderHtmlAsync(EasyStory s)
		{
			SliderConfig cfg;
			// Invalid or null JSON yields empty markup; a JSON "null" yields a default config with
			// no slides.
			try { cfg = JsonSerializer.Deserialize<SliderConfig>(s.SliderConfigJson, JsonOpts) ?? new SliderConfig(); }
			catch { return new HtmlString(string.Empty); }

			var sb = new System.Text.StringBuilder();
			sb.Append($"<div class=\"cc-slider\" data-story-id=\"{s.Id}\" data-autoplay=\"{(cfg.Autoplay ? "1" : "0")}\" data-interval=\"{cfg.IntervalMs}\"><div class=\"cc-slider-track\">");
			// A null Slides list is treated as empty.
			foreach (var slide in cfg.Slides ?? (IEnumerable<SliderSlide>)Array.Empty<SliderSlide>())
			{
				sb.Append("<div class=\"cc-slide\">");
				if (slide.ImageId > 0)
				{
					// An image is written only for a positive id that resolves to a file; alt text
					// prefers the media file's alt, then the slide title.
					var mf = await _mediaService.GetFileByIdAsync(slide.ImageId);
					if (mf != null)
					{
						var imgUrl = mf.GetUrl();
						var alt = WebUtility.HtmlEncode(mf.Alt ?? slide.Title ?? "");
						sb.Append($"<img src=\"{imgUrl}\" alt=\"{alt}\" loading=\"lazy\" />");
					}
				}
				if (!string.IsNullOrWhiteSpace(slide.Title) || !string.IsNullOrWhiteSpace(slide.Html))
				{
					sb.Append("<div class=\"cc-slide-caption\">");
					if (!string.IsNullOrWhiteSpace(slide.Title))
						sb.Append($"<h2>{WebUtility.HtmlEncode(slide.Title)}</h2>");
					// Titles are HTML-encoded, while slide HTML goes through the renderer's
					// sanitizer.
					if (!string.IsNullOrWhiteSpace(slide.Html))
						sb.Append(_renderer.SanitizeHtml(slide.Html));
					sb.Append("</div>");
				}
				if (!string.IsNullOrWhiteSpace(slide.Link))
				{
					// The link is HTML-encoded and rendered as an empty anchor inside the slide.
					var href = WebUtility.HtmlEncode(slide.Link);
					sb.Append($"<a class=\"cc-slide-link\" href=\"{href}\"></a>");
				}
				sb.Append("</div>");
			}
			// Closes the track, adds the previous and next buttons, then closes the outer slider
			// div.
			sb.Append("</div>").Append("<button type=\"button\" class=\"cc-slider-prev\" aria-label=\"prev\">&#10094;</button>")
			  .Append("<button type=\"button\" class=\"cc-slider-next\" aria-label=\"next\">&#10095;</button>")
			  .Append("</div>");

			return new HtmlString(sb.ToString());
		}

		private sealed class SliderConfig
		{
			/// <summary>
			/// Defaults apply to properties absent from the JSON: autoplay on, 5000 ms interval.
			/// </summary>
			public bool Autoplay { get; set; } = true;
			public int IntervalMs { get; set; } = 5000;
			public string Transition { get; set; } = "fade";
			public List<SliderSlide> Slides { get; set; } = new();
		}

		private sealed class SliderSlide
		{
			public int ImageId { get; set; }
			public string Title { get; set; }
			public string Html { get; set; }
			public string Link { get; set; }
		}

		/// <summary>
		/// Lets slider JSON use any property-name casing.
		/// </summary>
		private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
		{
			PropertyNameCaseInsensitive = true
		};
	}
}
