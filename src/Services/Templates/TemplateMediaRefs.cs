/*
 * Walks every node of a parsed layout document depth-first, starting from the root and then each
 * non-null page, and runs one visitor per node. Collect gathers ids into a set, and Remap rewrites
 * them in place through an old-to-new map. Both read the same places: the background image id of
 * the three styles, the content's image, file and image-list ids, and numbers inside
 * `/media/<id>/` paths in the content's Html and Text. So any id Collect reports is one Remap can
 * rewrite.
 */
using System.Text.RegularExpressions;
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Templates;

/// <summary>
/// Collects every Media id referenced by a parsed layout document and can remap those ids
/// (e.g. when importing a template whose media was re-created with fresh ids). Pure transform,
/// used by the template package service.
/// </summary>
public static class TemplateMediaRefs
{
    /// <summary>
    /// Captures the digits between `/media/` and the next slash. The trailing slash is required, so
    /// `/media/12` at the end of a string does not match. Matching ignores case, but replacements
    /// are written as lowercase `/media/`.
    /// </summary>
    private static readonly Regex MediaUrlRegex = new(@"/media/(\d+)/", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a set, so an id used by several nodes appears once. A null document yields an empty
    /// set.
    /// </summary>
    public static ISet<int> Collect(LayoutDocument doc)
    {
        var ids = new HashSet<int>();
        if (doc is null) return ids;
        foreach (var root in Roots(doc)) Walk(root, n => CollectNode(n, ids));
        return ids;
    }

    public static void Remap(LayoutDocument doc, IReadOnlyDictionary<int, int> map)
    {
        // A null or empty map returns before any node is visited. Ids absent from the map keep
        // their value.
        if (doc is null || map is null || map.Count == 0) return;
        foreach (var root in Roots(doc)) Walk(root, n => RemapNode(n, map));
    }

    private static IEnumerable<LayoutNode> Roots(LayoutDocument doc)
    {
        if (doc.Root is not null) yield return doc.Root;
        foreach (var page in doc.Pages ?? [])
            if (page is not null) yield return page;
    }

    /// <summary>
    /// Pre-order recursion: a node is visited before its children. The null check at the top skips
    /// null children.
    /// </summary>
    private static void Walk(LayoutNode node, Action<LayoutNode> visit)
    {
        if (node is null) return;
        visit(node);
        foreach (var child in node.Children ?? []) Walk(child, visit);
    }

    private static void CollectNode(LayoutNode n, ISet<int> ids)
    {
        AddBg(n.Style, ids); AddBg(n.TabletStyle, ids); AddBg(n.PhoneStyle, ids);

        var c = n.Content;
        if (c is null) return;
        AddId(c.ImageId, ids);
        AddId(c.FileId, ids);
        if (c.ImageIds is not null) foreach (var id in c.ImageIds) AddId(id, ids);
        CollectUrls(c.Html, ids);
        CollectUrls(c.Text, ids);
    }

    private static void RemapNode(LayoutNode n, IReadOnlyDictionary<int, int> map)
    {
        RemapBg(n.Style, map); RemapBg(n.TabletStyle, map); RemapBg(n.PhoneStyle, map);

        var c = n.Content;
        if (c is null) return;
        c.ImageId = MapNullable(c.ImageId, map);
        c.FileId  = MapNullable(c.FileId, map);
        // List entries are replaced by index, so the same list is changed in place and its order
        // is kept. Ids missing from the map stay as they are.
        if (c.ImageIds is not null)
            for (var i = 0; i < c.ImageIds.Count; i++)
                if (map.TryGetValue(c.ImageIds[i], out var nid)) c.ImageIds[i] = nid;
        c.Html = RemapUrls(c.Html, map);
        c.Text = RemapUrls(c.Text, map);
    }

    private static void AddBg(NodeStyle? s, ISet<int> ids) { if (s is not null) AddId(s.BgImageId, ids); }
    private static void RemapBg(NodeStyle? s, IReadOnlyDictionary<int, int> map)
    { if (s is not null) s.BgImageId = MapNullable(s.BgImageId, map); }

    /// <summary>
    /// Only positive ids are collected. Null, zero and negative values are skipped.
    /// </summary>
    private static void AddId(int? id, ISet<int> ids) { if (id is > 0) ids.Add(id.Value); }

    /// <summary>
    /// Returns the mapped id when the value is present and is a key in the map. Otherwise it
    /// returns the input, including null.
    /// </summary>
    private static int? MapNullable(int? id, IReadOnlyDictionary<int, int> map)
        => id is { } v && map.TryGetValue(v, out var nid) ? nid : id;

    private static void CollectUrls(string s, ISet<int> ids)
    {
        if (string.IsNullOrEmpty(s)) return;
        // int.TryParse rejects digit runs too large for an int, such as `/media/99999999999/`, so
        // those are not collected.
        foreach (Match m in MediaUrlRegex.Matches(s))
            if (int.TryParse(m.Groups[1].Value, out var id) && id > 0) ids.Add(id);
    }

    private static string RemapUrls(string s, IReadOnlyDictionary<int, int> map)
    {
        // The substring check skips the regex for text without media paths. Example: with map
        // {7→42}, `<img src="/media/7/a.png">` becomes `/media/42/a.png`, while a match whose id
        // is not in the map is kept unchanged.
        if (string.IsNullOrEmpty(s) || s.IndexOf("/media/", StringComparison.OrdinalIgnoreCase) < 0) return s;
        return MediaUrlRegex.Replace(s, m =>
            int.TryParse(m.Groups[1].Value, out var oldId) && map.TryGetValue(oldId, out var newId)
                ? "/media/" + newId + "/" : m.Value);
    }
}
