/*
 * Returns the html panel's stored markup unchanged and unescaped; a missing node, content or HTML
 * yields an empty string.
 */
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>html-Provider: gibt content.html unverändert aus.</summary>
    public class HtmlPanelRenderer : IPanelRenderer
    {
        public IEnumerable<string> PanelTypes => new[] { "html" };

        public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
            => Task.FromResult(node?.Content?.Html ?? string.Empty);
    }
}
