/*
 * Builds an embedded map from the node's query text. SlotComposer turns the query and zoom into an
 * embed URL, and a satellite option may extend that URL. A "maps" click setting lays a link over
 * the iframe.
 */
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Panels;
using QUALARA.EasyCreator.Services.Templates;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>Renders a "googlemap"/"map" panel with the iframe + optional maps click.</summary>
public class MapPanelRenderer : IPanelRenderer
{
    public IEnumerable<string> PanelTypes => new[] { "googlemap", "map" };

    public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var raw = node?.Content?.Query;
        // Zoom falls back to 14 when the node leaves it unset. An empty embed URL means nothing is
        // rendered.
        var embed = SlotComposer.ToMapEmbedUrl(raw, node?.Content?.MapZoom ?? 14);
        if (string.IsNullOrEmpty(embed))
        {
            return Task.FromResult(string.Empty);
        }

        // The satellite flag t=k is appended only to output=embed URLs that do not already carry a
        // t parameter, so it is never doubled.
        if (string.Equals(node!.Content?.MapType, "satellite", StringComparison.OrdinalIgnoreCase)
            && embed.Contains("output=embed", StringComparison.OrdinalIgnoreCase)
            && !embed.Contains("&t=", StringComparison.OrdinalIgnoreCase))
        {
            embed += "&t=k";
        }

        var mapClick = (node.Content?.MapClick ?? "none").Trim().ToLowerInvariant();
        string? mapsUrl = null;
        if (mapClick == "maps")
        {
            // The search link uses the trimmed raw query, escaped with Uri.EscapeDataString, so a
            // space becomes %20.
            mapsUrl = "https://www.google.com/maps?q=" + Uri.EscapeDataString(raw!.Trim());
        }

        // When there is a maps link, the iframe gets pointer-events:none so it does not take the
        // clicks. The embed URL is written to data-ec-src rather than src.
        var style = !string.IsNullOrWhiteSpace(mapsUrl) ? " style=\"pointer-events:none\"" : string.Empty;
        var html = "<div class=\"ec-embed ec-embed--map\">"
                   + "<iframe data-ec-src=\"" + PanelMarkup.Attr(embed) + "\" frameborder=\"0\" loading=\"lazy\"" + style
                   + " allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\"></iframe>";

        if (!string.IsNullOrWhiteSpace(mapsUrl))
        {
            html += "<a class=\"ec-map-link\" href=\"" + PanelMarkup.Attr(mapsUrl) + "\" target=\"_blank\" rel=\"noopener\" aria-label=\"map\"></a>";
        }

        html += "</div>";
        return Task.FromResult(html);
    }
}
