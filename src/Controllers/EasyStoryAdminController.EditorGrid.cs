/*
 * Builds story pick lists for the editor's grid feature and saves the editor's grid display
 * settings. One helper puts select items into the ViewBag for a view, and two actions answer with
 * JSON. Story lists are read without change tracking and labelled by title, then system name, then
 * "#" and the id.
 */
using Smartstore.Web.Controllers;
using Smartstore.Web.Filters;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.EasyCreator.Services;
using QUALARA.EasyCreator.Services.Templates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Core;
using Smartstore.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace QUALARA.EasyCreator.Controllers
{
    public partial class EasyStoryAdminController : AdminController
    {
        /// <summary>
        /// Fills ViewBag.GridStories, leaving out the story with the given id and all container
        /// stories.
        /// </summary>
        private async Task PopulateGridStoriesAsync(int storyId)
        {
            var stories = await _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .Where(s => s.Id != storyId && s.StoryType != StoryType.Container)
                .OrderBy(s => s.Title)
                .Select(s => new
                {
                    s.Id,
                    s.Title,
                    s.SystemName
                })
                .ToListAsync();

            // The label falls back in order: a story with no title but system name "Intro" shows
            // "Intro", and one with neither shows "#7" for id 7.
            ViewBag.GridStories = stories.Select(s => new SelectListItem
            {
                Value = s.Id.ToString(),
                Text = s.Title.NullEmpty() ?? s.SystemName.NullEmpty() ?? $"#{s.Id}"
            }).ToList();
        }

        public async Task<IActionResult> UpdateEditorGridSettings(bool showGrid, int gridSize)
        {
            try
            {
                var settings = await _settingFactory.LoadSettingsAsync<EasyCreatorSettings>();
                settings.EditorShowGrid = showGrid;
                // Any size outside 4 to 200 becomes 10, so 2 and 250 both store 10, while 50 is
                // kept.
                settings.EditorGridSize = gridSize is < 4 or > 200 ? 10 : gridSize;

                await _settingFactory.SaveSettingsAsync(settings);

                return Json(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                // Failures from loading or saving come back as JSON with success false and the
                // exception message, not as an error status.
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Unlike the ViewBag list, this one keeps container stories and does not exclude any id,
        /// and ties on title are ordered by system name.
        /// </summary>
        public async Task<IActionResult> GridStorySelectList(int selectedId = 0)
        {
            var stories = await _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .OrderBy(s => s.Title)
                .ThenBy(s => s.SystemName)
                .Select(s => new
                {
                    s.Id,
                    s.Title,
                    s.SystemName
                })
                .ToListAsync();

            var items = new List<object>
            {
                new
                {
                    // "0" stands for no story and is selected by default, because selectedId
                    // defaults to 0.
                    value = "0",
                    text = T("Plugins.QUALARA.EasyCreator.EntityStory.None").Value,
                    selected = selectedId == 0
                }
            };

            // If a non-zero selectedId matches no story, no item in the list is selected.
            items.AddRange(stories.Select(s => new
            {
                value = s.Id.ToString(),
                text = s.Title.NullEmpty() ?? s.SystemName.NullEmpty() ?? $"#{s.Id}",
                selected = s.Id == selectedId
            }));

            return Json(items);
        }
    }
}
