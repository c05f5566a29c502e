/*
 * Builds the picker and locale data the story editor view reads from ViewBag. The pickers list all
 * topics and every story except the one being edited. The locale data gives each editable node of
 * the tree one entry per language. Each slot of a node is linked to a stored panel through its
 * node key, and the text comes from that panel's non-hidden "EasyPanel"/"Html" localized row for
 * the language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        private async Task PopulateCatalogListsAsync(int storyId)
        {
            // Only the fields the lists need are projected, and the entities are not tracked.
            var topics = await _db.Topics
                .AsNoTracking()
                .OrderBy(t => t.SystemName)
                .Select(t => new { t.Id, Title = t.Title, t.SystemName })
                .ToListAsync();
            // NullEmpty turns an empty Title into null, so the list shows the SystemName instead.
            ViewBag.EcTopics = topics.Select(t => new SelectListItem
            {
                Value = t.Id.ToString(),
                Text = t.Title.NullEmpty() ?? t.SystemName
            }).ToList();

            var stories = await _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .Where(s => s.Id != storyId)
                .OrderBy(s => s.Title)
                .Select(s => new { s.Id, s.Title, s.SystemName, s.StoryType })
                .ToListAsync();
            // The prefix marks container stories apart from all other story types in the dropdown.
            ViewBag.EcStories = stories.Select(s => new SelectListItem
            {
                Value = s.Id.ToString(),
                Text = (s.StoryType == StoryType.Container ? "🎯 " : "📖 ") + (s.Title.NullEmpty() ?? s.SystemName)
            }).ToList();
        }


        private async Task PopulateLocalesAsync(int storyId, NodeModel root)
        {
            var allLangs = GetLanguagesCached();
            var masterId = _languageService.GetMasterLanguageId();

            var locLangs = allLangs
                .Where(l => l.Id != masterId)
                .ToList();
            ViewBag.EcLocLangs = locLangs.Select(l => new SelectListItem
            {
                Value = l.UniqueSeoCode.ToLowerInvariant(),
                Text = l.Name
            }).ToList();

            // With only the master language, nothing is queried and the nodes' Locales stay
            // unchanged.
            if (locLangs.Count == 0)
            {
                return;
            }

            var panels = await _db.QualaraEasyCreatorPanels()
                .AsNoTracking()
                .Where(p => p.StoryId == storyId)
                .ToListAsync();
            // NodeKey must be unique within a story, because ToDictionary throws on a repeated
            // key.
            var byKey = panels.ToDictionary(p => p.NodeKey);

            var ids = panels.Select(p => p.Id).ToList();
            // The query is skipped when the story has no panels.
            var rows = ids.Count > 0
                ? await _db.LocalizedProperties
                    .AsNoTracking()
                    .Where(p => p.LocaleKeyGroup == "EasyPanel"
                             && p.LocaleKey == "Html"
                             && ids.Contains(p.EntityId)
                             && !p.IsHidden)
                    .ToListAsync()
                : new List<LocalizedProperty>();

            var locNodes = new List<NodeModel>();
            CollectLocNodes(root, locNodes);

            foreach (var n in locNodes)
            {
                // Every language gets an entry, the master included; a slot with no panel row
                // stays null rather than falling back.
                n.Locales = allLangs.Select(l =>
                {
                    var loc = new NodeLocalizedModel { LanguageId = l.Id };
                    foreach (var slot in PanelLocSlots.TextSlots(n.Id, n.Type))
                    {
                        // Each slot key points at its own panel, so every slot reads that panel's
                        // "Html" row. A slot whose panel is missing, or has no row for the
                        // language, gets null.
                        var value = byKey.TryGetValue(slot.Key, out var panel)
                            ? rows.FirstOrDefault(r => r.EntityId == panel.Id && r.LanguageId == l.Id)?.LocaleValue
                            : null;
                        switch (slot.Name)
                        {
                            case PanelLocSlots.SlotHtml: loc.Html = value; break;
                            // Both slots write to Text, so when a node yields both, the one
                            // TextSlots returns later wins.
                            case PanelLocSlots.SlotText: case PanelLocSlots.SlotTbText: loc.Text = value; break;
                            case PanelLocSlots.SlotTbTitle: loc.Title = value; break;
                            case PanelLocSlots.SlotTbSub: loc.Subtitle = value; break;
                        }
                    }
                    return loc;
                }).ToList();
            }
        }
    }
}
