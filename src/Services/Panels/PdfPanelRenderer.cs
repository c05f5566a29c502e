/*
 * Resolves the panel's media file id to a URL and embeds it in an iframe. Nothing is rendered when
 * the id is missing or non-positive, or when the file has no URL.
 */
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>Renders a "pdf" panel - an iframe of the configured media file.</summary>
public class PdfPanelRenderer : IPanelRenderer
{
    private readonly IMediaService _mediaService;

    public PdfPanelRenderer(IMediaService mediaService)
    {
        _mediaService = mediaService;
    }

    public IEnumerable<string> PanelTypes => new[] { "pdf" };

    public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var content = node?.Content;
        if (content == null || !(content.FileId > 0))
        {
            return string.Empty;
        }

        var file = await _mediaService.GetFileByIdAsync(content.FileId.Value);
        var src = file?.GetUrl();
        if (string.IsNullOrEmpty(src))
        {
            return string.Empty;
        }

        var url = PanelMarkup.Attr(src);
        // The iframe title is the file name, or "PDF" when the name is empty. The #view=FitH
        // fragment is added after the URL is encoded.
        var title = PanelMarkup.Attr(file!.Name.NullEmpty() ?? "PDF");

        return $"<div class=\"ec-embed ec-embed--pdf\">" +
               $"<iframe src=\"{url}#view=FitH\" title=\"{title}\" loading=\"lazy\"></iframe></div>";
    }
}
