/*
 * Emits the blog panel's stored HTML as is, or an empty string when the node, its content or the
 * HTML is missing.
 */
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>
    /// Blog-Prop: gibt content.html aus.
    /// </summary>
    public class BlogPanelRenderer : IPanelRenderer
    {
        public IEnumerable<string> PanelTypes => new[] { "blog" };

        public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
            => Task.FromResult(node?.Content?.Html ?? string.Empty);
    }
}
