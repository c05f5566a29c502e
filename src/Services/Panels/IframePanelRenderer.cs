/*
 * Embeds an http or https URL from the node content as a responsive iframe routed through the
 * frame proxy endpoint, then adds an anchor that opens the original URL in a new tab. Empty URLs
 * and any other scheme render nothing.
 */
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>iframe-Provider: content.url einbetten (http/https), sonst weicher Zustand.</summary>
    public class IframePanelRenderer : IPanelRenderer
    {
        public IEnumerable<string> PanelTypes => new[] { "iframe" };

        public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
        {
            var url = node?.Content?.Url.NullEmpty();
            if (url == null)
                return Task.FromResult(string.Empty);

            // Schema-Whitelist: kein javascript:/data:/file:-Embed in den Live-Seiten
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(string.Empty);

            // The attribute-encoded raw URL serves as the open-link's href and title, while the
            // proxy query gets the data-escaped form.
            var u = PanelMarkup.Attr(url);
            // Einbettung über den FrameProxy, dazu ein Link zum Öffnen im neuen Tab.
            var proxied = "/easycreator/frameproxy?url=" + Uri.EscapeDataString(url);
            var html = PanelMarkup.ResponsiveIframe(proxied, "ec-embed ec-embed--frame", true);
            // Replace inserts the open-link before every closing div in the iframe markup.
            return Task.FromResult(html.Replace("</div>",
                "<a class=\"ec-frame-open\" href=\"" + u + "\" target=\"_blank\" rel=\"noopener\" title=\"" + u + "\">&#8599;</a></div>"));
        }
    }
}
