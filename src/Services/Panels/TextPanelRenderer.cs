/*
 * Wraps the node's text in an HTML-encoded paragraph. Null, empty or whitespace-only text renders
 * nothing, and the render context is not used.
 */
using System.Net;
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>Renders a "text" panel (`&lt;p class="ec-text"&gt;`, HTML-encoded).</summary>
public class TextPanelRenderer : IPanelRenderer
{
    public IEnumerable<string> PanelTypes => new[] { "text" };

    public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var text = node?.Content?.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(string.Empty);
        }

        return Task.FromResult("<p class=\"ec-text\">" + WebUtility.HtmlEncode(text) + "</p>");
    }
}
