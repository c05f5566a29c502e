using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        private static void ApplyCommand(LayoutDocument doc, string cmd, out bool saveTemplate, ref string focusId)
        {
            saveTemplate = false;
            // Arguments are colon-separated, so an id or type containing ':' gets split. Unknown
            // commands or too few parts match no case and change nothing.
            var p = cmd.Split(':');
            switch (p[0])
            {
                case "add" when p.Length >= 3:
                {
                    // An id that isn't found silently adds to the root instead of failing.
                    var target = NodeTree.Find(doc.Root, p[1]) ?? doc.Root; // unknown id -> root
                    var n = LayoutNode.NewPanel(NodeTree.NewId(), p[2]);

                    // SCRIPT stays out of the free-position path: it is code, not a box.
                    var isScript = string.Equals(n.Type, "script", StringComparison.OrdinalIgnoreCase);
                    var isFlexWidget = string.Equals(n.Type, "buttonlist", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(n.Type, "addtocart", StringComparison.OrdinalIgnoreCase);
                    if (!isScript)
                        SetFreeDefaults(n, target.Children.Count, isFlexWidget ? 220 : 320, isFlexWidget ? 64 : 200);

                    // AddToCart is a BUTTON, not a free-form text panel: give it a real button so
                    // it renders an add-to-cart CTA straight away instead of a placeholder.
                    if (string.Equals(n.Type, "addtocart", StringComparison.OrdinalIgnoreCase))
                    {
                        (n.Content ??= new NodeContent()).CartForward = true;
                        n.Content.Buttons = new List<ButtonItem>
                        {
                            new ButtonItem { Label = "In den Warenkorb", Style = "primary" }
                        };
                    }
                    else if (string.Equals(n.Type, "image", StringComparison.OrdinalIgnoreCase))
                        (n.Content ??= new NodeContent()).ImageFit = "fit"; // show the whole image, don't crop it
                    else if (string.Equals(n.Type, "blog", StringComparison.OrdinalIgnoreCase))
                    {
                        // give the blog widget room around its grid, not the tight text-panel padding
                        (n.Style ??= new NodeStyle()).PaddingHorizontal = new() { Value = 48, Unit = "px" };
                        n.Style.PaddingVertical = new() { Value = 32, Unit = "px" };
                    }

                    // Index 0 is treated as the top of the stack, unlike copy, which inserts right
                    // after the original.
                    target.Children.Insert(0, n); // on top of the pile
                    focusId = n.Id;
                    break;
                }
                case "addcontainer" when p.Length >= 2:
                {
                    var target = NodeTree.Find(doc.Root, p[1]) ?? doc.Root;
                    // Root is 0, so a target at depth 3 already sits on the fourth level and may
                    // not get another container. An unknown id fell back to root above and passes.
                    if (DepthOf(doc.Root, target.Id, 0) >= MaxDepth - 1) break;
                    var n = LayoutNode.NewContainer(NodeTree.NewId());
                    SetFreeDefaults(n, target.Children.Count, 420, 260);
                    target.Children.Insert(0, n);
                    focusId = n.Id;
                    break;
                }
                case "remove" when p.Length >= 2:
                {
                    var parent = NodeTree.FindParent(doc.Root, p[1]);
                    // Removes every child with this id, so duplicates disappear together. An
                    // unknown id leaves parent null, and the focus is cleared.
                    parent?.Children.RemoveAll(c => c.Id == p[1]);
                    // Focus moves to the parent, which is never the removed node.
                    focusId = parent?.Id; // focus the thing that's still there
                    break;
                }
                case "copy" when p.Length >= 2:
                {
                    var parent = NodeTree.FindParent(doc.Root, p[1]);
                    var orig = NodeTree.Find(doc.Root, p[1]);
                    if (parent == null || orig == null) break;

                    var i = parent.Children.FindIndex(c => c.Id == p[1]);
                    var copy = NodeTree.CloneWithNewIds(orig);
                    // FindIndex can only miss if Find and FindParent disagree; the copy then goes
                    // to the end.
                    parent.Children.Insert(i < 0 ? parent.Children.Count : i + 1, copy);
                    focusId = copy.Id; // the copy is what the user came for
                    break;
                }
                case "reorder" when p.Length >= 2:
                {
                    // the ids of the root's children, comma-separated, in their new order
                    var ids = p[1].Split(',', StringSplitOptions.RemoveEmptyEntries);
                    // ToDictionary throws on duplicate ids, so the root's children must carry
                    // unique ids for reorder to work.
                    var all = doc.Root.Children.ToDictionary(c => c.Id);
                    var reordered = new List<LayoutNode>();
                    foreach (var id in ids)
                        if (all.TryGetValue(id, out var c))
                        {
                            reordered.Add(c);
                            all.Remove(id);
                        }
                    // anything the list didn't name (a stale client list) keeps its place at the end
                    reordered.AddRange(doc.Root.Children.Where(c => all.ContainsValue(c)));
                    doc.Root.Children = reordered;
                    break;
                }
                case "moveup" when p.Length >= 2:
                {
                    // Moves within whatever parent holds the node, not only the root, even though
                    // the root is passed in.
                    MoveChild(doc.Root, p[1], -1);
                    focusId = p[1];
                    break;
                }
                case "movedown" when p.Length >= 2:
                {
                    MoveChild(doc.Root, p[1], +1);
                    focusId = p[1];
                    break;
                }
                // Only raises the flag; the document itself stays untouched.
                case "savetemplate" or "savetemplatefull":
                    saveTemplate = true;
                    break;
            }
        }

        // the grid should never stack a freshly added node at x:0,y:0 on top of whatever is
        // already there -- it should land somewhere the user can SEE the new box.
        private static void SetFreeDefaults(LayoutNode node, int index, double w, double h)
        {
            node.ClampToGrid = false;
            // The offset steps 24 px for every existing child and restarts after six, e.g. the 7th
            // child (index 6) lands back at 20,20 and index 2 at 68,68.
            var off = (index % 6) * 24; // a slight cascade so two adds don't land exactly together
            node.X = 20 + off;
            node.Y = 20 + off;
            node.W = w;
            node.H = h;
        }

        // swap with the neighbour. children render in list order, so a plain adjacent swap is
        // all "move up/down" needs.
        private static void MoveChild(LayoutNode root, string id, int delta)
        {
            var parent = NodeTree.FindParent(root, id);
            if (parent == null) return;

            var i = parent.Children.FindIndex(c => c.Id == id);
            var j = i + delta;
            // Out-of-range moves at either end are ignored rather than wrapping around.
            if (i < 0 || j < 0 || j >= parent.Children.Count) return;

            (parent.Children[i], parent.Children[j]) = (parent.Children[j], parent.Children[i]);
        }

        /// <summary>
        /// Returns the depth of the node with the given id, where the root itself is depth 0. Zero
        /// also means "not found", so a root match and a miss are indistinguishable; callers only
        /// use it for a "&gt;= 3" limit, where both read as shallow.
        /// </summary>
        private static int DepthOf(LayoutNode node, string id, int depth)
        {
            if (node == null) return 0;
            if (string.Equals(node.Id, id, StringComparison.Ordinal)) return depth;
            if (node.Children != null)
            {
                foreach (var c in node.Children)
                {
                    var d = DepthOf(c, id, depth + 1);
                    // Only a positive depth is a hit, because zero doubles as "not in this
                    // subtree".
                    if (d > 0) return d;
                }
            }
            return 0;
        }

        // What the Translator UI opens on the Easy Creator edit page: the story and the ids of
        // its panels, in one query.
        [HttpGet]
        public async Task<IActionResult> StoryTranslationTargets(int id)
        {
            return Json(new
            {
                storyId = id,
                entityType = "EasyStory",
                panelType = "EasyPanel",
                panelIds = await _db.QualaraEasyCreatorPanels().AsNoTracking().Where(p => p.StoryId == id).Select(p => p.Id).ToListAsync(),
            });
        }
        
        // re-bake every panel's localized previews into its own Html.
        [HttpPost]
        public async Task<IActionResult> RebakeStory(int id)
        {
            try
            {
                await _storyService.RebakeStoryAsync(id);
                return Json(new { ok = true });
            }
            catch (Exception ex)
            {
                // Failures come back as JSON with ok=false instead of an error status, so the
                // client must check the flag.
                return Json(new { ok = false, error = ex.Message });
            }
        }

        // the same re-bake, for every story in the store.
        [HttpPost]
        public async Task<IActionResult> RebakeAllStories()
        {
            var ids = await _db.QualaraEasyCreatorStories().AsNoTracking().Select(s => s.Id).ToListAsync();
            var ok = 0;
            foreach (var sid in ids)
            {
                // Each story is rebaked on its own, and the count only includes the ones that
                // succeeded, e.g. "48 of 50".
                try { await _storyService.RebakeStoryAsync(sid); ok++; }
                catch { /* one broken story must not abort the rest of the store */ }
            }

            NotifySuccess(string.Format(T("Plugins.QUALARA.EasyCreator.Story.RebakeAllDone").Value, ok, ids.Count));
            return RedirectToAction(nameof(List));
        }

        // is the Translator module installed in THIS store? Asked at runtime so one plugin build
        // runs on every store, with or without the Translator.
        private bool TranslationModuleInstalled()
        {
            var catalog = HttpContext.RequestServices.GetService(typeof(Smartstore.Engine.Modularity.IModuleCatalog))
                as Smartstore.Engine.Modularity.IModuleCatalog;
            // A null catalog counts as "not installed".
            return catalog?.GetModuleByName("QUALARA.TranslationService", true) != null;
        }

        // walk the whole node tree and collect every node of a localizable type.
        private static void CollectHtmlNodes(NodeModel n, List<NodeModel> acc)
        {
            if (n == null) return;
            if (n.Type != null && LocalizableTypes.Contains(n.Type, StringComparer.OrdinalIgnoreCase))
                acc.Add(n);
            if (n.Children != null)
                foreach (var c in n.Children) CollectHtmlNodes(c, acc);
        }

        // the master html of a node.
        private static string? MasterText(NodeModel n) => n?.Content?.Html;

        private static void CollectLocNodes(NodeModel n, List<NodeModel> acc)
        {
            if (n == null) return;
            if (n.Type != null && PanelLocSlots.IsLocalizable(n.Type))
                acc.Add(n);
            if (n.Children != null)
                foreach (var c in n.Children) CollectLocNodes(c, acc);
        }

        /// <summary>
        /// Keys such as "node#suffix" map back to the node's own id; a key with no '#' is returned
        /// whole.
        /// </summary>
        private static string BaseNodeId(string key)
        {
            var h = key.IndexOf('#');
            return h < 0 ? key : key.Substring(0, h);
        }

        /// <summary>Master text for one slot on a panel.</summary>
        private static string? SlotMaster(NodeModel n, string slotName)
            => slotName switch
            {
                "html" => n.Content?.Html,
                "text" => n.Content?.Text,
                "tbtitle" => n.Content?.Title,
                "tbsub" => n.Content?.Subtitle,
                "tbtext" => n.Content?.Text,
                "alt" => n.Content?.Alt,
                _ => null,
            };

        /// <summary>Explicit manual translations already on the model: (langId, text).</summary>
        private static List<(int Id, string? Text)>? SlotManualLocales(NodeModel n, string slotName)
        {
            // Alt text gets no manual locale list, so every language falls back to the master.
            if (slotName == "alt") return null;
            var list = new List<(int, string?)>();
            foreach (var l in n.Locales ?? new List<NodeLocalizedModel>())
            {
                // Rows with no real language id are skipped.
                if (l.LanguageId <= 0) continue;
                string? text = slotName switch
                {
                    "html" => l.Html,
                    "text" => l.Text,
                    "tbtitle" => l.Title,
                    "tbsub" => l.Subtitle,
                    "tbtext" => l.Text,
                    _ => null,
                };
                list.Add((l.LanguageId, text));
            }
            return list;
        }

        /// <summary>Explicit manual button label translations already on the model.</summary>
        private static List<(int Id, string? Text)>? ButtonManualLocales(ButtonModel? b, List<Language> langs)
        {
            var list = new List<(int, string?)>();
            if (b?.Locales == null) return list;
            foreach (var loc in b.Locales)
            {
                // Older entries may carry only a language code; it is resolved to an id against
                // the active languages, and an entry that matches nothing is dropped.
                int id = loc.LanguageId > 0
                    ? loc.LanguageId
                    : langs.FirstOrDefault(l => string.Equals(l.UniqueSeoCode, loc.LangCode, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
                if (id > 0) list.Add((id, loc.Label));
            }
            return list;
        }

        private static IEnumerable<SlotWrite> SlotWritesFor(NodeModel n, List<Language> langs)
        {
            foreach (var slot in PanelLocSlots.TextSlots(n.Id, n.Type))
            {
                var master = SlotMaster(n, slot.Name);
                // The html slot is always emitted, even when empty, so every localizable panel
                // keeps at least one key.
                if (slot.Name != "html" && string.IsNullOrWhiteSpace(master))
                    continue; // empty title etc = nothing to say

                yield return new SlotWrite
                {
                    Key = slot.Key,
                    Type = n.Type,
                    Master = master,
                    ManualLocales = SlotManualLocales(n, slot.Name),
                };
            }

            // one slot per button with a label or a link
            if (string.Equals(n.Type, "buttonlist", StringComparison.OrdinalIgnoreCase)
                && n.Content?.Buttons != null)
            {
                for (var i = 0; i < n.Content.Buttons.Count; i++)
                {
                    var b = n.Content.Buttons[i];
                    if (b == null) continue;
                    // label OR href can carry language-specific meaning
                    if (string.IsNullOrWhiteSpace(b.Label) && string.IsNullOrWhiteSpace(b.Href))
                        continue;
                    yield return new SlotWrite
                    {
                        Key = PanelLocSlots.ButtonKey(n.Id, i),
                        Type = "buttonlist",
                        Master = b.Label,
                        ManualLocales = ButtonManualLocales(b, langs),
                    };
                }
            }
        }

        private static string NormalizeSliderDir(string? d)
        {
            d = (d ?? string.Empty).Trim().ToLowerInvariant();
            // Anything that isn't a known direction, including null or blank, becomes
            // "horizontal".
            return d is "vertical" or "fade" or "pixelate" ? d : "horizontal";
        }

        private static void CollectKeys(LayoutNode? n, HashSet<string> acc)
        {
            if (n == null) return;
            if (!string.IsNullOrEmpty(n.Id)) acc.Add(n.Id);
            if (n.Children != null)
                foreach (var c in n.Children) CollectKeys(c, acc);
        }

        private static void CollectButtonNodes(NodeModel n, List<NodeModel> acc)
        {
            if (n == null) return;
            if (string.Equals(n.Type, "buttonlist", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(n.Type, "addtocart", StringComparison.OrdinalIgnoreCase))
                acc.Add(n);
            if (n.Children != null)
                foreach (var c in n.Children) CollectButtonNodes(c, acc);
        }

        // Fills every button's per-language labels from the saved localized rows of this story's
        // panels, falling back to the button's legacy label map.
        private async System.Threading.Tasks.Task PopulateButtonLocalesAsync(int storyId, NodeModel root)
        {
            var langs = GetLanguagesCached();
            // With one language or none there is nothing to localize, so the buttons keep whatever
            // Locales they came with.
            if (langs.Count <= 1) return;

            var buttonNodes = new List<NodeModel>();
            CollectButtonNodes(root, buttonNodes);
            if (buttonNodes.Count == 0) return;

            var panels = await _db.QualaraEasyCreatorPanels().AsNoTracking()
                .Where(p => p.StoryId == storyId)
                .ToListAsync();
            // ToDictionary throws if two panels of the story share a NodeKey.
            var byKey = panels.ToDictionary(p => p.NodeKey);

            // every active language gets an entry (not just non-blank ones) so a user
            // switching languages in the editor gets an EXPLICIT response instead of a
            // key miss.
            var ids = panels.Select(p => p.Id).ToList();
            var rows = ids.Count == 0
                ? new List<LocalizedProperty>()
                : await _db.LocalizedProperties.AsNoTracking()
                    .Where(p => p.LocaleKeyGroup == "EasyPanel" && p.LocaleKey == "Html"
                             && ids.Contains(p.EntityId) && !p.IsHidden)
                    .ToListAsync();

            foreach (var panel in buttonNodes)
            {
                var buttons = panel.Content?.Buttons;
                if (buttons == null) continue;
                for (var i = 0; i < buttons.Count; i++)
                {
                    var btn = buttons[i];
                    if (btn == null) continue;
                    // The lookup key is the button's slot key, not the panel id. A miss leaves row
                    // null, so only the legacy map can supply a label.
                    byKey.TryGetValue(PanelLocSlots.ButtonKey(panel.Id, i), out var row);

                    // labels saved only in the old per-language map: the saved row wins,
                    // the map fills the gaps.
                    var legacy = btn.LabelLoc ?? new Dictionary<string, string>();
                    // This replaces any Locales already on the button, with exactly one entry per
                    // active language.
                    btn.Locales = langs.Select(l =>
                    {
                        var lower = l.UniqueSeoCode.ToLowerInvariant();
                        string? text = row != null
                            ? rows.FirstOrDefault(r => r.EntityId == row.Id && r.LanguageId == l.Id)?.LocaleValue
                            : null;
                        // A saved row that is empty still falls through to the legacy label map.
                        if (string.IsNullOrEmpty(text) && legacy.TryGetValue(lower, out var legacyText))
                            text = legacyText;
                        return new ButtonLocalizedModel
                        {
                            LanguageId = l.Id,
                            LangCode = lower,
                            Label = text,
                        };
                    }).ToList();
                }
            }
        }

        private List<Language> GetLanguagesCached() => _languageService.GetAllLanguages();

        /// <summary>
        /// Per-language preview text for every localizable slot in the tree: one map per
        /// slot key, language code -> text. A blank translation falls back to the master
        /// so a language never shows blank.
        /// </summary>
        private async System.Threading.Tasks.Task<IDictionary<string, IDictionary<string, string>>> BuildPreviewBakeMapAsync(NodeModel root)
        {
            var bake = new Dictionary<string, IDictionary<string, string>>(StringComparer.Ordinal);
            var langs = GetLanguagesCached();
            // With a single language no preview map is built, so the editor gets an empty map
            // back.
            if (langs.Count <= 1) return bake;

            var nodes = new List<NodeModel>();
            CollectLocNodes(root, nodes);
            foreach (var n in nodes)
            {
                foreach (var write in SlotWritesFor(n, langs))
                {
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var master = write.Master ?? string.Empty;
                    foreach (var l in langs)
                    {
                        // FirstOrDefault on a tuple list returns a default tuple when no language
                        // matches, so Item2 is null here rather than throwing.
                        var manual = write.ManualLocales?.FirstOrDefault(x => x.Item1 == l.Id).Item2;
                        // A manual translation that is null or whitespace counts as absent, so
                        // every active language maps to the master text; with no master the value
                        // is an empty string, never null.
                        map[l.UniqueSeoCode.ToLowerInvariant()] = string.IsNullOrWhiteSpace(manual) ? master : manual!;
                    }
                    // A later slot with the same key overwrites an earlier one.
                    bake[write.Key] = map;
                }
            }
            return bake;
        }
    }
}
