/*
 * Builds the admin tab that links an entity, identified by key group and id, to a story and a
 * widget zone. The story id and zone are read from store-independent generic attributes (store 0)
 * and resolved to a display label, or to the localized "None" text when no valid story is linked.
 * The zone dropdown and an HTML field prefix are then set before the EntityStoryTab view renders.
 * A separate helper bulk-reads per-story view counters kept under the "EasyStory" key group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.ComponentModel;
using Smartstore.Core.Common;
using Smartstore.Data;
using Smartstore.Web.Controllers;
using Smartstore.Web.Modelling;
using Microsoft.EntityFrameworkCore;
using QUALARA.EasyCreator.Licensing;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        // Per-story views counter key.
        private const string EntityStoryViewKeyStory = "Views";

        [LicenseAuthorize(Permission = LicensingPermissions.Stories.Read)]
        public async Task<IActionResult> Story(string keyGroup, int entityId)
        {
            // Start with safe defaults
            var model = new EntityStoryModel
            {
                Id = entityId,
                WidgetZone = "breadcrumb_after"
            };

            // Load per-entity selection from GenericAttributes
            if (entityId != 0)
            {
                // Both keys are fetched in one read-only query; store id 0 means the link applies
                // to all stores.
                var links = await _db.GenericAttributes
                    .AsNoTracking()
                    .Where(a =>
                        a.KeyGroup == keyGroup &&
                        a.EntityId == entityId &&
                        a.StoreId == 0 &&
                        (a.Key == EntityStoryIdKey || a.Key == EntityStoryZoneKey))
                    .ToListAsync();

                // A missing row or a non-numeric value leaves StoryId as constructed.
                if (int.TryParse(links.FirstOrDefault(a => a.Key == EntityStoryIdKey)?.Value, out var sid))
                {
                    model.StoryId = sid;
                }

                var zone = links.FirstOrDefault(a => a.Key == EntityStoryZoneKey)?.Value;
                // A blank or whitespace zone keeps the "breadcrumb_after" default.
                if (!string.IsNullOrWhiteSpace(zone))
                {
                    model.WidgetZone = zone;
                }
            }

            // Friendly label for the selected story
            if (model.StoryId > 0)
            {
                var cur = await _db.QualaraEasyCreatorStories()
                    .AsNoTracking()
                    .Where(s => s.Id == model.StoryId)
                    .Select(s => new { s.Id, s.Title, s.SystemName })
                    .FirstOrDefaultAsync();

                if (cur != null)
                {
                    // An empty Title falls back to SystemName, e.g. SystemName "intro" with Id 5
                    // gives "intro (#5)".
                    model.CurrentStoryText = (cur.Title.NullEmpty() ?? cur.SystemName) + " (#" + cur.Id + ")";
                }
                else
                {
                    // The stored id points at no existing story, so the link is treated as absent
                    // and gets the "None" label below.
                    model.StoryId = 0;
                }
            }

            // Covers both a never-linked entity and a link to a missing story.
            if (model.StoryId == 0)
            {
                model.CurrentStoryText = T("Plugins.QUALARA.EasyCreator.EntityStory.None").Value;
            }

            // Zones dropdown (built by BuildZoneSelectListAsync)
            model.AvailableZones = await BuildZoneSelectListAsync(model.WidgetZone);

            // Keep the same prefix we used when saving so Smartstore can bind p.CustomProperties.
            ViewData.TemplateInfo.HtmlFieldPrefix = "CustomProperties[easycreatorstory]";

            // The shared EntityStoryTab view renders the result rather than a view named after the
            // action.
            return View("EntityStoryTab", model);
        }

        /// <summary>
        /// Bulk-load the per-story view counter.
        /// </summary>
        private async Task<Dictionary<int, int>> LoadStoryViewCountsAsync(List<int> storyIds)
        {
            var dict = new Dictionary<int, int>();
            // Empty input returns an empty map without querying.
            if (storyIds.Count == 0) return dict;

            var rows = await _db.GenericAttributes
                .Where(a => a.KeyGroup == "EasyStory" && a.Key == EntityStoryViewKeyStory && storyIds.Contains(a.EntityId))
                .Select(a => new { a.EntityId, a.Value })
                .ToListAsync();

            foreach (var row in rows)
            {
                // Non-numeric counters are skipped; if one story has several rows, the last parsed
                // value wins.
                if (int.TryParse(row.Value, out var v))
                {
                    dict[row.EntityId] = v;
                }
            }
            return dict;
        }
    }
}
