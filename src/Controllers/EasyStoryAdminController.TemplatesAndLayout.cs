/*
 * Handles the admin side of story layouts: choosing a template for a story, importing, exporting
 * and deleting stored templates, saving the layout editor form, and composing a preview of unsaved
 * edits. A save maps the posted editor tree to a LayoutDocument and calls
 * NodeTree.EnsureUniqueIds. It then applies any editor command, persists panels, and hands the
 * document with a per-node panel map to the story service. Slider stories take a separate path
 * that splices the edited page into the stored multi-page document and handles page commands.
 * Data-changing actions redirect back to the editor or picker with a notification, while the
 * preview answers with JSON.
 */
using System.ComponentModel;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Templates;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Core.Security;
using Smartstore.Data;
using Smartstore.Web.Controllers;
using ILanguageService = Smartstore.Core.Localization.ILanguageService;

using HtmlSanitizer = Ganss.Xss.HtmlSanitizer;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        /// <summary>
        /// Multi-language: maps nodeKey → { languageUniqueSeoCode → panel Html }. Languages with no
        /// own row inherit the panel's neutral Html. Returns an empty map when the store has
        /// only one language.
        /// </summary>
        private async Task<IDictionary<string, IDictionary<string, string>>> LoadFullBakeMapAsync(int storyId, HashSet<string> nodeKeys)
        {
            // The map stays empty when only one language is configured or no keys were asked for.
            var map = new Dictionary<string, IDictionary<string, string>>();
            var langs = GetLanguagesCached();
            if (langs.Count <= 1 || nodeKeys.Count == 0)
                return map;

            // The key filter runs in memory after ToListAsync, since it calls BaseNodeId on each
            // stored NodeKey. A panel matches when its base id is in nodeKeys, even if its full
            // NodeKey differs.
            var panels = (await _db.QualaraEasyCreatorPanels().AsNoTracking()
                .Where(p => p.StoryId == storyId).ToListAsync())
                .Where(p => nodeKeys.Contains(BaseNodeId(p.NodeKey))).ToList();

            // One query fetches all non-hidden Html translations for the matched panels. With no
            // panels the query is skipped and an empty list is used, so the lookups below still
            // work.
            var ids = panels.Select(p => p.Id).ToList();
            var rows = ids.Count > 0
                ? await _db.LocalizedProperties.AsNoTracking()
                    .Where(p => p.LocaleKeyGroup == "EasyPanel" && p.LocaleKey == "Html" && ids.Contains(p.EntityId) && !p.IsHidden)
                    .ToListAsync()
                : new List<Smartstore.Core.Localization.LocalizedProperty>();

            foreach (var panel in panels)
            {
                var perLang = new Dictionary<string, string>();
                foreach (var l in langs)
                {
                    // For each language the first matching row wins. A blank translation falls
                    // back to the neutral Html, and a null neutral Html to an empty string. For
                    // example, with languages en and de and only a de row, en gets panel.Html and
                    // de gets the row's value.
                    var own = rows.FirstOrDefault(r => r.EntityId == panel.Id && r.LanguageId == l.Id)?.LocaleValue;
                    perLang[l.UniqueSeoCode] = !string.IsNullOrWhiteSpace(own) ? own : (panel.Html ?? string.Empty);
                }
                // The map is keyed by the panel's full NodeKey, not the base id used for
                // filtering. If two panels share a NodeKey, the later one overwrites the earlier.
                map[panel.NodeKey] = perLang;
            }
            return map;
        }

        /// <summary>Template picker — the "create new story" entry point and the "Templates &amp; reuse" view.</summary>
        public async Task<IActionResult> Templates(int id)
        {
            // id is the story id; an unknown story gives 404 before any template list is loaded.
            var story = await _storyService.GetByIdAsync(id);
            if (story == null)
                return NotFound();

            return await ShowPickerAsync(story);
        }

        private async Task<IActionResult> ShowPickerAsync(EasyStory story)
        {
            // Built-in templates come from the provider and saved ones from the store. Both reach
            // the TemplatePicker view through ViewBag, with the story as model.
            ViewBag.SystemTemplates = _templateProvider.GetAll();
            ViewBag.UserTemplates = await _templateStore.ListAsync();
            return View("TemplatePicker", story);
        }

        /// <summary>
        /// Copies the story's display flags and the document's three arrange settings into the view
        /// model. open names the node the editor should expand and may be null.
        /// </summary>
        private static LayoutEditorModel BuildEditorModel(EasyStory story, LayoutDocument doc, string? open = null)
            => new()
            {
                StoryId = story.Id,
                Title = story.GetDisplayName(),
                ParallaxScrolling = story.ParallaxScrolling,
                ParallaxPlus = story.ParallaxPlus,
                FullWidth = story.FullWidth,
                OpenNodeId = open,
                ArrangeDesktop = doc.ArrangeDesktop,
                ArrangeTablet = doc.ArrangeTablet,
                ArrangePhone = doc.ArrangePhone,
                Root = LayoutEditorMapper.ToView(doc.Root)
            };

        /// <summary>
        /// Writes the value into the field that matches the slot's type.
        /// </summary>
        private static void SetViewport(SlotViewportValue target, SlotType type, string v)
        {
            // For Image slots the value must parse to a positive int; otherwise the target keeps
            // its previous ImageFileId. Every type other than Html and Image writes to Text.
            switch (type)
            {
                case SlotType.Html:
                    target.Html = v;
                    break;
                case SlotType.Image:
                    if (int.TryParse(v, out var fileId) && fileId > 0)
                        target.ImageFileId = fileId;
                    break;
                default:
                    target.Text = v;
                    break;
            }
        }

        /// <summary>Apply a picked template to a story (replaces its layout).</summary>
        [HttpPost]
        public async Task<IActionResult> SelectTemplate(int id, string key)
        {
            var story = await _storyService.GetByIdAsync(id);
            if (story == null)
                return NotFound();

            LayoutDocument doc;
            // An empty key or "blank" in any letter case yields an empty layout instead of a
            // lookup.
            var isBlank = string.IsNullOrWhiteSpace(key) || string.Equals(key, "blank", StringComparison.OrdinalIgnoreCase);
            if (isBlank)
            {
                doc = LayoutDocument.NewEmpty();
            }
            else
            {
                // Built-in templates are checked first; the store is asked only when the provider
                // has no match or its LayoutJson is null.
                var json = _templateProvider.Get(key)?.LayoutJson;
                if (json == null)
                    json = (await _templateStore.GetByKeyAsync(key))?.LayoutJson;
                doc = LayoutJsonIo.Parse(json);
            }

            // This runs for blank and template documents alike, before anything is saved.
            NodeTree.ReassignIds(doc);
            // The key is stored exactly as posted, including an empty value or "blank".
            story.TemplateKey = key;
            // A blank layout leaves StoryType unchanged. A slider template turns the story into a
            // slider; a non-slider template turns a slider back into a page and leaves other types
            // as they are.
            if (!isBlank)
            {
                if (doc.IsSlider)
                    story.StoryType = StoryType.Slider;
                else if (story.StoryType == StoryType.Slider)
                    story.StoryType = StoryType.Page;
            }
            // Parallax and full-width settings are taken from the stored story, so only the layout
            // changes.
            await _storyService.SaveLayoutAsync(story.Id, doc, story.ParallaxScrolling, story.ParallaxPlus, story.FullWidth);
            return RedirectToAction(nameof(Editor), new { id });
        }

        /// <summary>
        /// Download a layout template as a zip package.
        /// </summary>
        public async Task<IActionResult> ExportTemplate(int templateId)
        {
            var template = await _templateStore.GetByIdAsync(templateId);
            if (template == null)
                return NotFound();

            // The package is written to a file first; its download name is also sent in a custom
            // "file-name" header.
            var package = await _templatePackage.ExportAsync(template);
            Response.Headers.Append("file-name", package.DownloadName);
            // DeleteOnClose removes the package file once the stream is disposed. File() takes
            // over the stream and disposes it after the response is written.
            var stream = new FileStream(package.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            return File(stream, "application/zip", package.DownloadName);
        }

        /// <summary>
        /// Import a template package.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ImportTemplate(int id, IFormFile file)
        {
            // A missing or zero-length upload only shows an error and returns to the picker.
            if (file == null || file.Length == 0)
            {
                NotifyError(T("Plugins.QUALARA.EasyCreator.Editor.ImportNoFile"), true);
                return RedirectToAction(nameof(Templates), new { id });
            }

            try
            {
                // The upload is copied into memory so ImportAsync gets its own stream.
                using var buffer = new MemoryStream();
                await using (var stream = file.OpenReadStream())
                    await stream.CopyToAsync(buffer);
                // Without this rewind, reading would start at the end of the copied data and find
                // nothing.
                buffer.Position = 0;

                var template = await _templatePackage.ImportAsync(buffer);
                NotifySuccess(T("Plugins.QUALARA.EasyCreator.Editor.ImportSuccess", template.Name), true);
            }
            catch (Exception ex)
            {
                // Any import failure is shown as its exception message, and the redirect below
                // still happens.
                NotifyError(ex.Message, true);
            }

            // Stays in the library view of this picker so the new template shows right away.
            return RedirectToAction(nameof(Templates), new { id });
        }

        /// <summary>
        /// id is the story whose picker is shown again; templateId is the template that is deleted.
        /// Failures become a notification, not an error response.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteTemplate(int id, int templateId)
        {
            try
            {
                await _templateStore.DeleteAsync(templateId);
                NotifySuccess(T("Admin.Common.TaskSuccessfullyProcessed"), true);
            }
            catch (Exception ex)
            {
                NotifyError(ex.Message, true);
            }

            return RedirectToAction(nameof(Templates), new { id });
        }

        /// <summary>
        /// Save the whole editor: persist the panels and the layout, optionally also as a template.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveLayout(LayoutEditorModel model, string command)
        {
            // A non-null result from BlockIfStoryFeatureOff ends the request before the form is
            // read.
            var story = await _storyService.GetByIdAsync(model.StoryId);
            var blocked = BlockIfStoryFeatureOff(story);
            if (blocked != null)
                return blocked;

            // Slider stories are saved entirely by SaveSliderLayoutAsync, which loads the story
            // again.
            if (model.IsSlider)
                return await SaveSliderLayoutAsync(model, command);

            var doc = LayoutEditorMapper.ToDocument(model.Root);
            NodeTree.EnsureUniqueIds(doc);
            doc.ShowGrid = model.ShowGrid;
            // Grid sizes outside 4..200 are replaced by 10; for example, 3 becomes 10 and 200
            // stays 200.
            doc.GridSize = model.GridSize is >= 4 and <= 200 ? model.GridSize : 10;
            doc.ArrangeDesktop = model.ArrangeDesktop;
            doc.ArrangeTablet = model.ArrangeTablet;
            doc.ArrangePhone = model.ArrangePhone;
            var saveTemplate = false;
            var focusId = model.OpenNodeId;
            // A null command counts as empty. Empty or "save" (any case) is a plain save; anything
            // else goes to ApplyCommand, which can ask for a template save and move the focused
            // node.
            var cmd = (command ?? string.Empty).Trim();
            if (cmd.Length > 0 && !string.Equals(cmd, "save", StringComparison.OrdinalIgnoreCase))
                ApplyCommand(doc, cmd, out saveTemplate, ref focusId);

            try
            {
                // Panels are persisted before the layout so their map can go with it into
                // SaveLayoutAsync.
                var panelMap = await PersistPanelsAndBuildMapAsync(model.StoryId, model.Root, doc);

                // Null tags stay null. Otherwise blanks are dropped, values are trimmed, and
                // case-insensitive duplicates are removed before joining with ", ". For example,
                // [" a", "A", ""] becomes "a".
                var tags = model.Tags == null
                    ? null
                    : string.Join(", ", model.Tags.Where(t => t.HasValue()).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
                await _storyService.SaveLayoutAsync(model.StoryId, doc, model.ParallaxScrolling, model.ParallaxPlus, model.FullWidth, panelMap, tags);

                if (saveTemplate)
                {
                    // "savetemplatefull" keeps panel content in the template; any other template
                    // command strips it. The serialize-then-parse round trip gives a separate
                    // document, so stripping does not touch doc.
                    var full = cmd.Equals("savetemplatefull", StringComparison.OrdinalIgnoreCase);
                    // Export a copy — never strip the live page's content (the panels are content).
                    var copy = LayoutJsonIo.Parse(LayoutJsonIo.Serialize(doc));
                    if (!full)
                        NodeTree.StripContent(copy);
                    // The final argument records whether the template carries content.
                    await _templateStore.SaveAsync(model.NewTemplateName, null, LayoutJsonIo.Serialize(copy), full);
                    NotifySuccess(T("Plugins.QUALARA.EasyCreator.Editor.TemplateSaved"), true);
                }
                else
                {
                    NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported, yet the editor still reloads so the user stays in place.
                NotifyError(ex.Message, true);
            }

            // reload so panels pick up any panel changes + new panel ids, keep the focus on the saved/active panel
            return RedirectToAction(nameof(Editor), new { id = model.StoryId, open = focusId.NullEmpty(), vp = model.Viewport });
        }

        private async Task<IActionResult> SaveSliderLayoutAsync(LayoutEditorModel model, string? command)
        {
            // The story is needed here for its stored LayoutJson, which holds every page.
            var story = await _storyService.GetByIdAsync(model.StoryId);
            if (story == null)
                return NotFound();

            // doc holds only the page open in the editor, not the whole slider.
            var doc = LayoutEditorMapper.ToDocument(model.Root);
            NodeTree.EnsureUniqueIds(doc);

            var cmd = (command ?? string.Empty).Trim();
            var focusId = model.OpenNodeId;
            var saveTemplate = false;
            // Page commands are handled below instead of by ApplyCommand; "gotopage" is matched as
            // a prefix because it carries a page number.
            var isPageNav = cmd.StartsWith("gotopage", StringComparison.OrdinalIgnoreCase)
                || cmd.Equals("addpage", StringComparison.OrdinalIgnoreCase)
                || cmd.Equals("removepage", StringComparison.OrdinalIgnoreCase)
                || cmd.Equals("movepageleft", StringComparison.OrdinalIgnoreCase)
                || cmd.Equals("movepageright", StringComparison.OrdinalIgnoreCase);
            if (cmd.Length > 0 && !cmd.Equals("save", StringComparison.OrdinalIgnoreCase) && !isPageNav)
                ApplyCommand(doc, cmd, out saveTemplate, ref focusId);

            // The edited page is spliced into the stored document rather than replacing it, so the
            // other pages survive.
            var fullDoc = string.IsNullOrWhiteSpace(story.LayoutJson)
                ? LayoutDocument.NewEmpty()
                : LayoutJsonIo.Parse(story.LayoutJson);

            EnsureSliderPages(fullDoc);

            // The posted index is clamped to the existing pages; for example, 7 with 3 pages
            // becomes 2.
            var pageIndex = Math.Clamp(model.PageIndex, 0, fullDoc.Pages.Count - 1);
            // Swap the edited content into the current page, with its published flag
            doc.Root.Id = "root";
            doc.Root.Published = model.PagePublished;
            fullDoc.Pages[pageIndex] = doc.Root;
            // Negative intervals become 0.
            fullDoc.SliderInterval = Math.Max(0, model.SliderInterval);
            fullDoc.SliderDirection = NormalizeSliderDir(model.SliderDirection);
            fullDoc.ShowGrid = model.ShowGrid;
            fullDoc.GridSize = model.GridSize is >= 4 and <= 200 ? model.GridSize : 10;
            // In a slider the arrange settings are kept per page, not on the document.
            fullDoc.Pages[pageIndex].ArrangeDesktop = model.ArrangeDesktop;
            fullDoc.Pages[pageIndex].ArrangeTablet = model.ArrangeTablet;
            fullDoc.Pages[pageIndex].ArrangePhone = model.ArrangePhone;

            // By default the editor reopens on the page that was just edited.
            var gotoPage = pageIndex;
            if (cmd.Equals("addpage", StringComparison.OrdinalIgnoreCase))
            {
                // A new empty page is appended and the editor jumps to it.
                fullDoc.Pages.Add(LayoutNode.NewContainer("root"));
                gotoPage = fullDoc.Pages.Count - 1;
            }
            else if (cmd.Equals("removepage", StringComparison.OrdinalIgnoreCase))
            {
                // The last remaining page cannot be removed; after a removal the editor moves to
                // the previous page, or to page 0.
                if (fullDoc.Pages.Count > 1)
                {
                    fullDoc.Pages.RemoveAt(pageIndex);
                    gotoPage = Math.Max(0, pageIndex - 1);
                    // The next page has moved into the removed page's slot, so no page is skipped
                    // when the keys of the other pages are collected below.
                    pageIndex = -1;
                }
            }
            else if (cmd.StartsWith("gotopage:", StringComparison.OrdinalIgnoreCase))
            {
                // A number that does not parse leaves the target page unchanged; for example,
                // "gotopage:9" with 3 pages lands on page 2.
                if (int.TryParse(cmd.Substring("gotopage:".Length), out var gp))
                    gotoPage = Math.Clamp(gp, 0, fullDoc.Pages.Count - 1);
            }
            else if (cmd.Equals("movepageleft", StringComparison.OrdinalIgnoreCase) && pageIndex > 0)
            {
                (fullDoc.Pages[pageIndex - 1], fullDoc.Pages[pageIndex]) = (fullDoc.Pages[pageIndex], fullDoc.Pages[pageIndex - 1]);
                // pageIndex follows the moved page, so the key collection below skips it at its
                // new position.
                pageIndex--;
                gotoPage = pageIndex;
            }
            else if (cmd.Equals("movepageright", StringComparison.OrdinalIgnoreCase) && pageIndex < fullDoc.Pages.Count - 1)
            {
                (fullDoc.Pages[pageIndex + 1], fullDoc.Pages[pageIndex]) = (fullDoc.Pages[pageIndex], fullDoc.Pages[pageIndex + 1]);
                pageIndex++;
                gotoPage = pageIndex;
            }

            // Node keys used on the other pages
            var keepKeys = new HashSet<string>(StringComparer.Ordinal);
            // Keys from every page except the edited one are gathered. After a removal pageIndex
            // is -1, so every remaining page counts.
            for (var p = 0; p < fullDoc.Pages.Count; p++)
            {
                if (p == pageIndex) continue;
                CollectKeys(fullDoc.Pages[p], keepKeys);
            }

            try
            {
                // The returned map is not used here. Panels are then rebuilt over the whole
                // document, and the bake map is loaded fresh from the stored panels.
                await PersistPanelsAndBuildMapAsync(model.StoryId, model.Root, doc, keepKeys);
                await RebuildPanelsAsync(model.StoryId, fullDoc);

                // Bake map over the keys of all pages
                var allKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in fullDoc.Pages)
                    CollectKeys(p, allKeys);
                var sliderFullBakeMap = await LoadFullBakeMapAsync(model.StoryId, allKeys);

                // Parallax settings come from the stored story, while full width comes from the
                // form; tags are passed as null.
                await _storyService.SaveLayoutAsync(model.StoryId, fullDoc, story.ParallaxScrolling, story.ParallaxPlus, model.FullWidth, sliderFullBakeMap, null);

                if (saveTemplate)
                {
                    var full = cmd.Equals("savetemplatefull", StringComparison.OrdinalIgnoreCase);
                    // Export a copy — never strip the live page's content (panels are content).
                    var copy = LayoutJsonIo.Parse(LayoutJsonIo.Serialize(fullDoc));
                    if (!full)
                        NodeTree.StripContent(copy);
                    await _templateStore.SaveAsync(model.NewTemplateName, null, LayoutJsonIo.Serialize(copy), full);
                    NotifySuccess(T("Plugins.QUALARA.EasyCreator.Editor.TemplateSaved"), true);
                }
                else
                {
                    NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
                }
            }
            catch (Exception ex)
            {
                NotifyError(ex.Message, true);
            }

            // The page value reopens the editor on gotoPage, which reflects any page command.
            return RedirectToAction(nameof(Editor), new { id = model.StoryId, page = gotoPage, open = focusId.NullEmpty(), vp = model.Viewport });
        }

        /// <summary>
        /// Compose the current (unsaved) editor form into preview html — the instant-preview
        /// feed. Only parses + composes: no DB writes, no persistence side effects.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ComposeLayoutPreview(LayoutEditorModel model, string? stage = null)
        {
            try
            {
                var doc = LayoutEditorMapper.ToDocument(model.Root);
                doc.ArrangeDesktop = model.ArrangeDesktop;
                doc.ArrangeTablet = model.ArrangeTablet;
                doc.ArrangePhone = model.ArrangePhone;
                // Only "desktop", "tablet" or "phone" are passed on as a stage; any other value
                // becomes null.
                var phase = stage == "tablet" || stage == "phone" || stage == "desktop" ? stage : null;

                // The bake map is built from the posted tree, so unsaved panel edits appear in the
                // preview.
                var previewBakeMap = await BuildPreviewBakeMapAsync(model.Root);

                var (html, css) = await _storyService.ComposeLayoutPreviewAsync(
                    doc, model.ParallaxScrolling, model.ParallaxPlus, phase, model.FullWidth, previewBakeMap);
                // The result is JSON with the composed html and css; any failure instead returns
                // success false with the exception message.
                return Json(new { success = true, html, css });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }
    }
}
