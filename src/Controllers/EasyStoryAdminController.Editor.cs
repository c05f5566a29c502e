using System.Globalization;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Extensions;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.AspNetCore.Mvc;
using Smartstore;
using Smartstore.Core.Data;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        public async Task<IActionResult> Editor(int id, string open = null, int vp = 0, int page = 0)
        {
            var story = await _storyService.GetByIdAsync(id);
            if (story == null)
                return NotFound();

            var blocked = BlockIfStoryFeatureOff(story);
            if (blocked != null) return blocked;

            // Slider: has its own page-based editor.
            if (story.StoryType == StoryType.Slider)
            {
                // A slider without a saved layout shows the preset picker first.
                if (string.IsNullOrWhiteSpace(story.LayoutJson))
                    return await ShowPickerAsync(story);

                return await SliderEditorViewAsync(story, open, vp, page);
            }

            // Container = arranger of Stories (other stories as blocks); has its own editor.
            if (story.StoryType == StoryType.Container)
                return await StoryContainerEditorViewAsync(story);

            LayoutDocument doc;

            if (!string.IsNullOrWhiteSpace(story.LayoutJson))
            {
                doc = LayoutJsonIo.Parse(story.LayoutJson);
            }
            else if (!string.IsNullOrWhiteSpace(story.HtmlCache)
                     || !string.IsNullOrWhiteSpace(story.SlotValuesJson)
                     || !string.IsNullOrWhiteSpace(story.TemplateKey))
            {
                // Legacy story: build a layout from it once so the visual editor has something to show.
                doc = LegacyLayoutImporter.Import(story);
                // The import result is written back so later opens take the LayoutJson branch and
                // the legacy import runs only once.
                story.LayoutJson = LayoutJsonIo.Serialize(doc);
                await _storyService.UpdateAsync(story); // persist the imported layout
            }
            else if (story.StoryType == StoryType.Blog)
            {
                // A Blog starts with an empty, vertically arranged layout.
                doc = LayoutDocument.NewEmpty();
                // A new Blog is saved as vertical on every breakpoint before the editor opens.
                doc.ArrangeDesktop = doc.ArrangeTablet = doc.ArrangePhone = AutoArrangeMode.Stacked;
                story.LayoutJson = LayoutJsonIo.Serialize(doc);
                await _storyService.UpdateAsync(story);
            }
            else
            {
                // No visual layout yet — ask the user to pick a Start Style first.
                return await ShowPickerAsync(story);
            }

            // A Blog always stacks vertically on every device.
            if (story.StoryType == StoryType.Blog)
            {
                // Applied again after parsing or importing so a Blog stays vertical even if its
                // stored layout says otherwise.
                doc.ArrangeDesktop = doc.ArrangeTablet = doc.ArrangePhone = AutoArrangeMode.Stacked;
            }

            // Repair duplicate node ids and persist the repaired layout.
            if (NodeTree.EnsureUniqueIds(doc))
            {
                await _storyService.SaveLayoutAsync(story.Id, doc, story.ParallaxScrolling, story.ParallaxPlus, story.FullWidth, null, null);
            }

            var model = BuildEditorModel(story, doc, open);
            model.WriterMode = story.StoryType == StoryType.Blog;
            // 0 or a negative vp opens the 1280 breakpoint.
            model.Viewport   = vp > 0 ? vp : 1280; // which breakpoint the editor opens on
            if (story.StoryType == StoryType.Blog)
            {
                model.Tags          = BlogTextExtensions.ParseTags(story.Tags);
                model.AvailableTags = await GetAllBlogTagsAsync();
            }
            await PopulateLocalesAsync(story.Id, model.Root);
            await PopulateButtonLocalesAsync(story.Id, model.Root);
            await PopulateCatalogListsAsync(story.Id);
            await PopulatePicSliderThumbsAsync(doc);

            model.ShowGrid = doc.ShowGrid;
            // A stored grid size of 0 or less falls back to 10.
            model.GridSize = doc.GridSize > 0 ? doc.GridSize : 10;
            ViewBag.EditorShowGrid = model.ShowGrid;
            ViewBag.EditorGridSize = model.GridSize;

            // An empty or missing default theme falls back to "Flex"; the name is lowercased to
            // build the theme stylesheet path.
            var theme    = (await _settingFactory.LoadSettingsAsync<Smartstore.Core.Theming.ThemeSettings>()).DefaultTheme.NullEmpty() ?? "Flex";
            ViewBag.ThemeCssUrl = Url.Content("~/themes/" + theme.ToLowerInvariant() + "/theme.css");
            ViewBag.EcHasTranslation = TranslationModuleInstalled();

            return View("LayoutEditor", model);
        }

        /// <summary>
        /// Slider editor: edits one page of the slider (Pages[page]) as the editor root,
        /// together with the slider's page count, interval, direction and publish states.
        /// </summary>
        private async Task<IActionResult> SliderEditorViewAsync(EasyStory story, string open, int vp, int page)
        {
            var doc = string.IsNullOrWhiteSpace(story.LayoutJson)
                ? LayoutDocument.NewEmpty()
                : LayoutJsonIo.Parse(story.LayoutJson);
            EnsureSliderPages(doc);
            // Clamp keeps the index inside the page list; EnsureSliderPages guarantees at least
            // one page, so the upper bound is never negative. Example: page=7 with 3 pages opens
            // page 2, and a negative page opens page 0.
            var pageIndex = Math.Clamp(page, 0, doc.Pages.Count - 1);

            var pageNode = doc.Pages[pageIndex];
            // Normalize the page node to the plain container shape.
            pageNode.Id   = "root";
            pageNode.Kind = "container";
            pageNode.Type = "container";

            var pageDoc = new LayoutDocument
            {
                Root = pageNode,
                // The page's own arrange modes, falling back to the document's.
                ArrangeDesktop = pageNode.ArrangeDesktop ?? doc.ArrangeDesktop,
                ArrangeTablet  = pageNode.ArrangeTablet  ?? doc.ArrangeTablet,
                ArrangePhone   = pageNode.ArrangePhone   ?? doc.ArrangePhone,
                ShowGrid = doc.ShowGrid,
                GridSize = doc.GridSize
            };
            // Ids are made unique only for this page; the result is not saved here, unlike the
            // repair in Editor.
            NodeTree.EnsureUniqueIds(pageDoc);

            var model = BuildEditorModel(story, pageDoc, open);
            model.Viewport = vp > 0 ? vp : 1280;
            model.IsSlider = true;
            model.PageIndex = pageIndex;
            model.PageCount     = doc.Pages.Count;
            model.SliderInterval = doc.SliderInterval;
            model.SliderDirection = NormalizeSliderDir(doc.SliderDirection);
            model.PagePublished = pageNode.Published;
            model.PagePublishedStates = doc.Pages.Select(p => p.Published).ToList(); // thumbnail: ghost unpublished pages
            model.ShowGrid = doc.ShowGrid;
            model.GridSize = doc.GridSize > 0 ? doc.GridSize : 10;
            ViewBag.EditorShowGrid = model.ShowGrid;
            ViewBag.EditorGridSize = model.GridSize;

            await PopulateLocalesAsync(story.Id, model.Root);
            await PopulateButtonLocalesAsync(story.Id, model.Root);
            await PopulateCatalogListsAsync(story.Id);
            await PopulatePicSliderThumbsAsync(pageDoc);

            var theme = (await _settingFactory.LoadSettingsAsync<Smartstore.Core.Theming.ThemeSettings>()).DefaultTheme.NullEmpty() ?? "Flex";
            ViewBag.ThemeCssUrl = Url.Content("~/themes/" + theme.ToLowerInvariant() + "/theme.css");
            ViewBag.EcHasTranslation = TranslationModuleInstalled();

            return View("LayoutEditor", model);
        }

        // ─────────────────────────── Story Container ───────────────────────────
        // A container arranges OTHER stories as blocks with a gap.
        // It uses its own StoryContainerEditorModel and LayoutDocument.ContainerGap / container-story ids.
        private async Task<IActionResult> StoryContainerEditorViewAsync(EasyStory story)
        {
            var doc = string.IsNullOrWhiteSpace(story.LayoutJson)
                ? LayoutDocument.NewStoryContainer()
                : LayoutJsonIo.Parse(story.LayoutJson);
            // A parsed layout that is not a story container is replaced by a fresh one in memory
            // only; it is first saved when SaveStoryContainer posts.
            if (!doc.IsStoryContainer) doc = LayoutDocument.NewStoryContainer(); // not a container layout: start fresh

            var model = new StoryContainerEditorModel
            {
                StoryId    = story.Id,
                Title      = story.GetDisplayName(),
                Gap        = doc.ContainerGap,
                RowStoryIds = (doc.ContainerStoryIds ?? new List<int>()).Where(id => id > 0).ToList()
            };
            await PopulateGridStoriesAsync(story.Id);
            ViewBag.EmbedHtmlUrl = Url.Action(nameof(GetEmbedStoryHtml), "EasyStoryAdmin", new { area = "Admin" });
            var theme = (await _settingFactory.LoadSettingsAsync<Smartstore.Core.Theming.ThemeSettings>()).DefaultTheme.NullEmpty() ?? "Flex";
            ViewBag.ThemeCssUrl = Url.Content("~/themes/" + theme.ToLowerInvariant() + "/theme.css");
            return View("StoryContainerEditor", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SaveStoryContainer()
        {
            var id = ParseInt(Request.Form["StoryId"], 0);
            var story = await _storyService.GetByIdAsync(id);
            if (story == null) return NotFound();

            // The saved layout is rebuilt from the form alone, so any earlier gap or id list not
            // posted back is replaced, not merged.
            var doc = LayoutDocument.NewStoryContainer();
            // A missing or unparsable gap falls back to 16, then is limited to 0..200. Example:
            // "350" becomes 200, "abc" becomes 16.
            doc.ContainerGap      = Math.Clamp(ParseDouble(Request.Form["Gap"], 16), 0, 200);
            // Every posted StoryIds value is parsed invariantly; bad or non-positive values are
            // skipped, duplicates and order are kept as posted.
            doc.ContainerStoryIds = Request.Form["StoryIds"].Select(s => ParseInt(s, 0)).Where(i => i > 0).ToList();
            await _storyService.SaveLayoutAsync(story.Id, doc, story.ParallaxScrolling, story.ParallaxPlus, story.FullWidth, null, null);
            return RedirectToAction(nameof(Editor), new { id = story.Id });
        }

        /// <summary>AJAX: cached HTML and CSS of a picked story (for the embedded row rendering).</summary>
        public async Task<IActionResult> GetEmbedStoryHtml(int id)
        {
            var story = await _storyService.GetByIdAsync(id);
            // An unknown id answers with ok=false instead of a 404, so the AJAX caller can check
            // one flag.
            if (story == null) return Json(new { ok = false });
            // Missing caches are returned as empty strings so the client always gets both fields
            // when ok is true.
            return Json(new { ok = true, html = story.HtmlCache ?? string.Empty, css = story.CssCache ?? string.Empty });
        }

        private static int ParseInt(string s, int fallback)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static double ParseDouble(string s, double fallback)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static void EnsureSliderPages(LayoutDocument doc)
        {
            // A layout that already has pages is left unchanged, so this only seeds a first page
            // once.
            if (doc.Pages != null && doc.Pages.Count > 0) return;
            // Adopt the existing root as the first page when it has children;
            // otherwise start with an empty container.
            var page = doc.Root?.Children is { Count: > 0 }
                ? doc.Root
                : LayoutNode.NewContainer("root");
            page.Id = "root"; page.Kind = "container"; page.Type = "container";
            doc.Pages = new List<LayoutNode> { page };
            // Direction defaults to horizontal only when empty; other values are handled by
            // NormalizeSliderDir.
            if (string.IsNullOrWhiteSpace(doc.SliderDirection)) doc.SliderDirection = "horizontal";
        }
    }
}
