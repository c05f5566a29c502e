using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Templates;

/// <summary>
/// Clears every catalog-entity reference (category / manufacturer / topic /
/// linked-story / manual product id) from a parsed layout document, so a template designed
/// against one store's catalog can be applied to — or exported from — another without leaking
/// foreign entity ids. Media references and section background images are preserved.
/// Pure transform; used by the layout-template package importer.
/// </summary>
public static class TemplateCatalogRefs
{
    /// <summary>
    /// Mutates the document in place; a null document is ignored. Media ids and background images
    /// are left alone, so call this after media remapping or in either order.
    /// </summary>
    public static void Clear(LayoutDocument doc)
    {
        if (doc is null) return;
        foreach (var root in Roots(doc)) Walk(root);
    }

    private static IEnumerable<LayoutNode> Roots(LayoutDocument doc)
    {
        if (doc.Root is not null) yield return doc.Root;
        // The root and every non-null page are walked; the root is visited first.
        foreach (var page in doc.Pages ?? [])
            if (page is not null) yield return page;
    }

    private static void Walk(LayoutNode node)
    {
        if (node is null) return;
        ClearNode(node);
        foreach (var child in node.Children ?? [])
            Walk(child);
    }

    private static void ClearNode(LayoutNode n)
    {
        var c = n.Content;
        // Nodes without content have no catalog ids, so there is nothing to clear.
        if (c is null) return;
        c.CategoryId          = null;
        c.ParentCategoryId    = null;
        c.ManufacturerId      = null;
        c.ManufacturerIds     = null;
        c.ManualProductIds    = null;
        c.TopicId             = null;
        c.EmbedStoryId        = null;
    }
}
