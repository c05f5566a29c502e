/*
 * Handles slot editing, previews and panel storage for stories. SaveSlots and ComposePreview both
 * turn posted slot rows into phone, tablet and desktop dictionaries through ViewportValue.
 * SaveSlots hands them to the story service to be saved, while ComposePreview returns the rendered
 * HTML and CSS as JSON. PersistPanelsAndBuildMapAsync syncs editor nodes with the story's panel
 * rows in two saves, master values and removals first and then extra-language values, before
 * reading back the bake map. PopulatePicSliderThumbsAsync walks a layout tree and puts thumbnail
 * URLs into ViewBag, and the remaining actions render previews, build the zone list and save
 * slider or canvas data.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Templates;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Security;
using Smartstore.Core.Widgets;
using Smartstore.Utilities.Html;
using Newtonsoft.Json.Linq;
using Smartstore.Web.Controllers;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Theming;
using Smartstore;
namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        /// <summary>
        /// Löst für jeden pictureslider-Block eines Layouts die Bild-Ids zu Thumbnail-URLs auf
        /// (ViewBag.PicThumbs, node.Id -> Thumbnails).
        /// </summary>
        private async Task PopulatePicSliderThumbsAsync(LayoutDocument doc)
        {
            // Keyed by node.Id; only slider nodes with at least one resolvable thumbnail get an
            // entry, so views must expect missing keys.
            var map = new Dictionary<string, List<PicThumbVm>>();
            // A null document gives a null root, the walk returns at once, and ViewBag still
            // receives an empty map.
            await WalkPicSliderAsync(doc?.Root, map);
            ViewBag.PicThumbs = map;
        }
        private async Task WalkPicSliderAsync(LayoutNode node, Dictionary<string, List<PicThumbVm>> map)
        {
            if (node == null)
            {
                return;
            }
            // The type match ignores case, and children are walked after this block in every case,
            // so sliders nested inside other sliders or containers are also found.
            if (string.Equals(node.Type, "pictureslider", System.StringComparison.OrdinalIgnoreCase))
            {
                if (node.Content?.ImageIds != null)
                {
                    var list = new List<PicThumbVm>();
                    foreach (int id in node.Content.ImageIds)
                    {
                        // Non-positive ids are skipped without a media lookup, e.g. ids [5, 0, 7]
                        // cause two lookups.
                        if (id <= 0)
                        {
                            continue;
                        }
                        // Lookups run one after another, one awaited call per image id.
                        var mf = await _mediaService.GetFileByIdAsync(id, MediaLoadFlags.None);
                        // A missing file yields a null URL, so that id is dropped without any
                        // error.
                        string url = mf?.GetUrl(120, string.Empty);
                        if (!string.IsNullOrEmpty(url))
                        {
                            list.Add(new PicThumbVm { Id = id, Url = url });
                        }
                    }
                    if (list.Count > 0)
                    {
                        // If two nodes share an Id, the one visited later in depth-first order
                        // overwrites the earlier entry.
                        map[node.Id] = list;
                    }
                }
            }
            if (node.Children != null)
            {
                foreach (LayoutNode child in node.Children)
                {
                    await WalkPicSliderAsync(child, map);
                }
            }
        }
        /// <summary>
        /// Schreibt die Editor-Inhalte je Slot nach QualaraEasyCreatorPanel (Master ins Html),
        /// entfernt Panels, die der Nutzer aus dem Editor gelöscht hat, übernimmt die Zusatzsprachen
        /// und liefert anschließend die Bake-Map aus dem Store.
        /// </summary>
        private async Task<IDictionary<string, IDictionary<string, string>>> PersistPanelsAndBuildMapAsync(int storyId, NodeModel root, LayoutDocument doc, IReadOnlyCollection<string> preserveKeys = null)
        {
            // Passed to SlotWritesFor, which may return per-language values in ManualLocales.
            var langs = GetLanguagesCached();
            var finalIds = new HashSet<string>(StringComparer.Ordinal);
            CollectKeys(doc.Root, finalIds); // Keys des final gemergten Layouts
            var splitNodes = new List<NodeModel>();
            CollectLocNodes(root, splitNodes);
            // After this filter, only editor nodes whose Id also appears in the merged layout
            // produce slot writes.
            splitNodes = splitNodes.Where(n => finalIds.Contains(n.Id)).ToList(); // Editor-Waisen beseitigen
            // One node can yield several slot writes, and keys can repeat across them; the loop
            // below handles repeats through byKey.
            var slots = splitNodes.SelectMany(n => SlotWritesFor(n, langs)).ToList();
            // All panels of the story are loaded once; ToDictionary throws if two stored rows
            // share the same NodeKey.
            var panels = await _db.QualaraEasyCreatorPanels().Where(p => p.StoryId == storyId).ToListAsync();
            var byKey = panels.ToDictionary(p => p.NodeKey);
            var utcNow = DateTime.UtcNow;
            // Collects every key written in this round; anything outside it becomes a removal
            // candidate.
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in slots)
            {
                keep.Add(w.Key);
                if (!byKey.TryGetValue(w.Key, out var panel))
                {
                    panel = new EasyPanel { StoryId = storyId, NodeKey = w.Key, CreatedOnUtc = utcNow };
                    _db.QualaraEasyCreatorPanels().Add(panel);
                    byKey[w.Key] = panel; // Folge-Slots mit demselben Key greifen auf denselben Eintrag zu
                }
                // When several writes share a key, the last one's Type and Html are what gets
                // saved.
                panel.Type = w.Type;
                panel.Html = w.Master;
                panel.UpdatedOnUtc = utcNow;
            }
            // Panels deren Knoten der Nutzer gelöscht hat entfernen
            var orphans = panels.Where(p => !keep.Contains(p.NodeKey)
                && (preserveKeys == null || !preserveKeys.Contains(BaseNodeId(p.NodeKey))))
                .ToList();
            // A panel is removed only if no write touched its key and its BaseNodeId is not in
            // preserveKeys, so a null preserveKeys makes every untouched panel an orphan.
            if (orphans.Count > 0)
            {
                _db.QualaraEasyCreatorPanels().RemoveRange(orphans);
            }
            // Commits master values, new panels and removals before the locale pass, which works
            // on the same panel objects taken from byKey, including those added above.
            await _db.SaveChangesAsync();
            // Übersetzungen der Zusatzsprachen
            foreach (var w in slots)
            {
                // Writes without ManualLocales carry no extra-language values and are skipped.
                if (w.ManualLocales == null)
                {
                    continue;
                }
                // The indexer cannot miss, because the first loop put every slot key into byKey.
                var panel = byKey[w.Key];
                foreach (var (lid, val) in w.ManualLocales)
                {
                    // The master value was already written to Html in the first loop, so only
                    // positive language ids are applied here.
                    if (lid <= 0)
                    {
                        continue; // Basis-Eintrag
                    }
                    // Markup that HtmlUtility treats as empty is passed as null instead of being
                    // stored as a translation.
                    string normalized = HtmlUtility.IsEmptyHtml(val) ? null : val;
                    await _localizedEntityService.ApplyLocalizedValueAsync(panel, x => x.Html, normalized, lid);
                }
            }
            await _db.SaveChangesAsync();
            // Read after both saves, so the map reflects what was just persisted rather than the
            // in-memory editor state.
            return await _storyService.BuildBakeMapFromStoreAsync(storyId);
        }
        /// <summary>
        /// Quell-Wert eines Blocks je Slot-Name.
        /// </summary>
        private static string DomainSlotMaster(LayoutNode n, string slotName) => slotName switch
        {
            "html" => n.Content?.Html,
            "text" => n.Content?.Text,
            "tbtitle" => n.Content?.Title,
            "tbsub" => n.Content?.Subtitle,
            "tbtext" => n.Content?.Text,
            "alt" => n.Content?.Alt,
            _ => null
        };
        /// <summary>
        /// An unknown template key redirects back to the editor without saving and without any
        /// notification.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveSlots(SlotEditorModel model)
        {
            if (_templateProvider.Get(model.TemplateKey) == null)
            {
                return RedirectToAction(nameof(Editor), new { id = model.StoryId });
            }
            // Each named row writes one value into all three viewport maps.
            var viewports = new Dictionary<string, IDictionary<string, string>>
            {
                ["phone"] = new Dictionary<string, string>(),
                ["tablet"] = new Dictionary<string, string>(),
                ["desktop"] = new Dictionary<string, string>(),
            };
            foreach (var row in model.Slots ?? new List<SlotInputModel>())
            {
                // Rows with blank names are dropped; for duplicate names the later row wins in
                // each viewport.
                if (string.IsNullOrWhiteSpace(row.Name))
                {
                    continue;
                }
                viewports["phone"][row.Name] = ViewportValue(row.Type, row.Phone);
                viewports["tablet"][row.Name] = ViewportValue(row.Type, row.Tablet);
                viewports["desktop"][row.Name] = ViewportValue(row.Type, row.Desktop);
            }
            // Failures become an error notification, and the redirect to the editor happens in
            // both cases.
            try
            {
                await _storyService.SaveSlotsAsync(model.StoryId, model.TemplateKey, viewports);
                NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
            }
            catch (System.Exception ex)
            {
                NotifyError(ex.Message, true);
            }
            return RedirectToAction(nameof(Editor), new { id = model.StoryId });
        }
        /// <summary>
        /// Builds the viewports exactly as SaveSlots does but saves nothing; the JSON carries
        /// ok=true with html and css, or ok=false with the exception message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ComposePreview(SlotEditorModel model)
        {
            try
            {
                var viewports = new Dictionary<string, IDictionary<string, string>>
                {
                    ["phone"] = new Dictionary<string, string>(),
                    ["tablet"] = new Dictionary<string, string>(),
                    ["desktop"] = new Dictionary<string, string>(),
                };
                foreach (var row in model.Slots ?? new List<SlotInputModel>())
                {
                    if (string.IsNullOrWhiteSpace(row.Name))
                    {
                        continue;
                    }
                    viewports["phone"][row.Name] = ViewportValue(row.Type, row.Phone);
                    viewports["tablet"][row.Name] = ViewportValue(row.Type, row.Tablet);
                    viewports["desktop"][row.Name] = ViewportValue(row.Type, row.Desktop);
                }
                var (html, css) = await _storyService.ComposePreviewAsync(model.TemplateKey, viewports);
                return Json(new { ok = true, html, css });
            }
            catch (System.Exception ex)
            {
                return Json(new { ok = false, error = ex.Message });
            }
        }
        /// <summary>
        /// Modell-Wert je Editor-Feldtyp: Text-Inhalt bzw. Bild-Id als Text.
        /// </summary>
        private static string ViewportValue(QUALARA.EasyCreator.Services.Templates.SlotType type, SlotViewportValue v) => type switch
        {
            QUALARA.EasyCreator.Services.Templates.SlotType.Html => v?.Html ?? string.Empty,
            QUALARA.EasyCreator.Services.Templates.SlotType.Image => v?.ImageFileId?.ToString() ?? string.Empty,
            _ => v?.Text ?? string.Empty,
        };
        /// <summary>
        /// Unterschiedstest, der führende und abschließende Leerzeichen ignoriert.
        /// </summary>
        private static bool Differs(string a, string b) =>
            (a ?? string.Empty).Trim() != (b ?? string.Empty).Trim();

        /// <summary>
        /// Accepts a grouped form with desktop, tablet and phone objects or a flat object, which is
        /// read entirely as desktop. Example: {"title":"A"} gives desktop title "A", and
        /// {"phone":{"n":1}} gives phone n "1", since non-string values use their raw text.
        /// </summary>
        private static Dictionary<string, IDictionary<string, string>> DeserializeViewports(string json)
        {
            var result = new Dictionary<string, IDictionary<string, string>>
            {
                ["desktop"] = new Dictionary<string, string>(),
                ["tablet"] = new Dictionary<string, string>(),
                ["phone"] = new Dictionary<string, string>()
            };
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return result;
                }
                // One viewport key is enough to pick grouped mode, and in that mode other
                // top-level properties and viewport entries that are not objects are ignored.
                if (root.TryGetProperty("desktop", out _)
                    || root.TryGetProperty("tablet", out _)
                    || root.TryGetProperty("phone", out _))
                {
                    foreach (var vp in new[] { "desktop", "tablet", "phone" })
                    {
                        if (root.TryGetProperty(vp, out var obj) && obj.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            foreach (var p in obj.EnumerateObject())
                            {
                                result[vp][p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                            }
                        }
                    }
                }
                else
                {
                    foreach (var p in root.EnumerateObject())
                    {
                        result["desktop"][p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                    }
                }
            }
            catch
            {
            }
            // Parse errors are swallowed, so the result can be empty or hold the entries read
            // before the failure.
            return result;
        }
        /// <summary>
        /// Missing stories return 404; frame=true renders the PreviewFrame view instead of the
        /// normal preview.
        /// </summary>
        public async Task<IActionResult> Preview(int id, bool frame = false)
        {
            var story = await _storyService.GetByIdAsync(id);
            if (story == null)
            {
                return NotFound();
            }
            if (frame)
            {
                var themeSettings = await _settingFactory.LoadSettingsAsync<ThemeSettings>(0);
                // Empty or null default theme names fall back to "Flex", and the name is
                // lowercased for the view.
                ViewBag.Theme = (themeSettings.DefaultTheme.NullEmpty() ?? "Flex").ToLowerInvariant();
                return View("PreviewFrame", story);
            }
            return View(story);
        }
        /// <summary>
        /// Only redirects to the main editor for the same id.
        /// </summary>
        public IActionResult SliderEditor(int id)
        {
            return RedirectToAction(nameof(Editor), new { id });
        }

        /// <summary>
        /// Both tabs delegate to Story with an entity type string, each behind its own read
        /// permission.
        /// </summary>
        [Permission("catalog.product.read")]
        public Task<IActionResult> ProductStoryTab(int productId)
            => Story("Product", productId);

        [Permission("catalog.category.read")]
        public Task<IActionResult> CategoryStoryTab(int categoryId)
            => Story("Category", categoryId);

        /// <summary>
        /// Expects a result object whose WidgetZonesAreas array holds groups with a name and a
        /// zones array; any failure, including a different shape, is swallowed and leaves whatever
        /// was added so far. Group names go through T for display.
        /// </summary>
        private async Task<List<SelectListItem>> BuildZoneSelectListAsync(string selected)
        {
            var list = new List<SelectListItem>();
            try
            {
                var widgetProvider = HttpContext.RequestServices.GetRequiredService<IWidgetProvider>();
                var zonesResult = (JObject)await widgetProvider.GetAllKnownWidgetZonesAsync();
                foreach (var group in (IEnumerable<JToken>)zonesResult["WidgetZonesAreas"])
                {
                    var groupName = group["name"]?.ToString() ?? string.Empty;
                    var selGroup = new SelectListGroup { Name = T(groupName).Value };
                    foreach (var zone in (IEnumerable<JToken>)group["zones"])
                    {
                        var value = zone.ToString();
                        list.Add(new SelectListItem
                        {
                            Value = value,
                            Text = value,
                            Group = selGroup,
                            Selected = string.Equals(value, selected, System.StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
            catch
            {
            }
            // Makes sure breadcrumb_after is always offered: when absent it is inserted first,
            // with no group, and selected by the same case-insensitive match as the other entries.
            if (!list.Any(x => string.Equals(x.Value, "breadcrumb_after", System.StringComparison.OrdinalIgnoreCase)))
            {
                list.Insert(0, new SelectListItem
                {
                    Value = "breadcrumb_after",
                    Text = "breadcrumb_after",
                    Selected = string.Equals(selected, "breadcrumb_after", System.StringComparison.OrdinalIgnoreCase)
                });
            }
            return list;
        }
        /// <summary>
        /// Stores the raw config text, using empty for null, and empties both caches in the same
        /// update; a missing story is reported as JSON and not as 404.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveSlider(int id, [FromForm] string config)
        {
            try
            {
                var story = await _storyService.GetByIdAsync(id);
                if (story == null)
                {
                    return Json(new { ok = false, error = "Story not found" });
                }
                story.SliderConfigJson = config ?? string.Empty;
                story.HtmlCache = string.Empty;
                story.CssCache = string.Empty;
                await _storyService.UpdateAsync(story);
                return Json(new { ok = true });
            }
            catch (System.Exception ex)
            {
                return Json(new { ok = false, error = ex.Message });
            }
        }
        /// <summary>
        /// Null html or css are saved as empty strings, and errors come back as JSON with the
        /// exception message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveCanvas(int id, [FromForm] string html, [FromForm] string css)
        {
            try
            {
                await _storyService.SaveCanvasAsync(id, html ?? string.Empty, css ?? string.Empty);
                return Json(new { ok = true });
            }
            catch (System.Exception ex)
            {
                return Json(new { ok = false, error = ex.Message });
            }
        }
    }
}
