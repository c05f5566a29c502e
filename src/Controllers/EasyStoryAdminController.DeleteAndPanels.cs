/*
 * Deletes a story only when no other story's layout embeds it, and rebuilds a story's localisable
 * panel rows from its layout. Finding embedders takes two passes: a database LIKE match on the
 * layout JSON, then a parse of each candidate and a walk of its node tree. Rebuilding flattens the
 * root and slider pages into one node list, collects the wanted slot keys, then creates or updates
 * one panel per key and saves once. Panels whose keys are no longer wanted are left in place.
 */
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers;

public partial class EasyStoryAdminController : AdminController
{
    private static readonly string[] LocalizableTypes = { "html", "blog", "filedownload" };

    private class StoryListFilterState
    {
        public string Q { get; set; }
        public string Type { get; set; }
        public string Published { get; set; }
        public string Zone { get; set; }
        /// <summary>
        /// Page numbering starts at 1.
        /// </summary>
        public int Page { get; set; } = 1;
    }

    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        var embedders = await GetEmbeddingStoriesAsync(id);
        if (embedders.Count > 0)
        {
            // Uses the system name when the title is empty.
            var names = string.Join(", ", embedders.Select(s => s.Title.NullEmpty() ?? s.SystemName));
            NotifyError(T("Plugins.QUALARA.EasyCreator.Delete.InUse", names));
            return RedirectToAction(nameof(List));
        }

        // Reached only when no other story embeds this one.
        await _storyService.DeleteAsync(id);
        NotifySuccess(T("Admin.Common.TaskSuccessfullyProcessed"));
        return RedirectToAction(nameof(List));
    }

    private async Task<List<EasyStory>> GetEmbeddingStoriesAsync(int storyId)
    {
        // The pattern is only a prefilter: for story 5 it also matches "embedStoryId":51, so each
        // candidate is checked again after parsing.
        var like = $"%\"embedStoryId\":{storyId}%";
        var candidates = await _db.QualaraEasyCreatorStories()
            .AsNoTracking()
            .Where(s => s.Id != storyId && s.LayoutJson != null && EF.Functions.Like(s.LayoutJson, like))
            .ToListAsync();
        // Keeps only candidates whose parsed tree really holds this id.
        return candidates.Where(s => EmbedsStory(s.LayoutJson, storyId)).ToList();
    }

    // The root and, for a slider, each of its pages.
    private static bool EmbedsStory(string layoutJson, int storyId)
    {
        var doc = LayoutJsonIo.Parse(layoutJson);
        return WalkEmbed(doc.Root, storyId) || (doc.Pages?.Any(p => WalkEmbed(p, storyId)) ?? false);
    }

    private static bool WalkEmbed(LayoutNode node, int storyId)
    {
        if (node == null) return false;
        // A node without content yields null here, which never equals the id.
        if (node.Content?.EmbedStoryId == storyId) return true;
        if (node.Children != null)
            foreach (var c in node.Children)
                if (WalkEmbed(c, storyId))
                    return true;
        return false;
    }

    private sealed class SlotWrite
    {
        public string Key;
        public string Type;
        public string Master;
        public List<(int LangId, string Html)> ManualLocales;
    }

    // Creates or updates this story's localisable panels from its saved layout.
    internal async Task RebuildPanelsAsync(int storyId, LayoutDocument doc)
    {
        if (doc == null) return;

        var nodes = new List<LayoutNode>();
        void Collect(LayoutNode n)
        {
            if (n == null) return;
            nodes.Add(n);
            if (n.Children != null)
                foreach (var ch in n.Children)
                    Collect(ch);
        }
        if (doc.Root != null) Collect(doc.Root);
        if (doc.Pages != null) foreach (var p in doc.Pages) Collect(p);

        // Ordinal keys; a later node with the same key overwrites an earlier entry.
        var want = new Dictionary<string, (string Type, string Master)>(StringComparer.Ordinal);
        foreach (var n in nodes)
        {
            if (string.IsNullOrEmpty(n.Id) || !PanelLocSlots.IsLocalizable(n.Type)) continue;
            foreach (var s in PanelLocSlots.TextSlots(n.Id, n.Type))
            {
                var master = DomainSlotMaster(n, s.Name);
                // The html slot is always kept, even when empty; other slots only when they have
                // text.
                if (s.Name == "html" || !string.IsNullOrWhiteSpace(master))
                    want[s.Key] = (n.Type, master);
            }
            // A button list's captions get one more slot each, keyed per button.
            if (string.Equals(n.Type, "buttonlist", StringComparison.OrdinalIgnoreCase)
                && n.Content?.Buttons != null)
            {
                for (var i = 0; i < n.Content.Buttons.Count; i++)
                {
                    var b = n.Content.Buttons[i];
                    // Skipped buttons still use up their index, so keys follow list positions: if
                    // button 1 is skipped, the keys are for 0 and 2.
                    if (b == null || (string.IsNullOrWhiteSpace(b.Label) && string.IsNullOrWhiteSpace(b.Href)))
                        continue;
                    want[PanelLocSlots.ButtonKey(n.Id, i)] = ("buttonlist", b.Label);
                }
            }
        }
        // With nothing wanted, the database is not touched.
        if (want.Count == 0) return;

        var existing = await _db.QualaraEasyCreatorPanels().Where(p => p.StoryId == storyId).ToListAsync();
        // Assumes each node key occurs at most once among this story's panels; ToDictionary throws
        // on a duplicate.
        var byKey = existing.ToDictionary(p => p.NodeKey);
        var now = DateTime.UtcNow;

        foreach (var kv in want)
        {
            if (!byKey.TryGetValue(kv.Key, out var p))
            {
                p = new EasyPanel { StoryId = storyId, NodeKey = kv.Key, CreatedOnUtc = now };
                _db.QualaraEasyCreatorPanels().Add(p);
                byKey[kv.Key] = p;
            }

            p.Type = kv.Value.Type;
            // Overwrites the stored master text on every rebuild.
            p.Html = kv.Value.Master;
            p.UpdatedOnUtc = now;
        }

        // All inserts and updates are saved together.
        await _db.SaveChangesAsync();
    }
}
