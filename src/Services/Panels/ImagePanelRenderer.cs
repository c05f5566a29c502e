/*
 * Turns an image or logo node into an img tag. The media service resolves the image id to a URL,
 * and the node content supplies the alt text, fit mode and an optional link. Every value passes
 * through PanelMarkup.Attr for HTML encoding before it enters the markup.
 */
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders an "image" or "logo" panel: the configured media image, optionally
/// fitted or zoomed and optionally wrapped in a link.
/// </summary>
public class ImagePanelRenderer : IPanelRenderer
{
    private readonly IMediaService _mediaService;

    public ImagePanelRenderer(IMediaService mediaService)
    {
        _mediaService = mediaService;
    }

    public IEnumerable<string> PanelTypes => new[] { "image", "logo" };

    public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var content = node?.Content;
        // A null ImageId compares false against zero, so a missing id and a non-positive id both
        // render nothing.
        if (content == null || !(content.ImageId > 0))
        {
            return string.Empty;
        }

        var file = await _mediaService.GetFileByIdAsync(content.ImageId.Value);
        var src = file?.GetUrl();
        if (string.IsNullOrEmpty(src))
        {
            return string.Empty;
        }

        // An empty panel alt falls back to the media file's own alt text, and then to an empty
        // string.
        var alt = PanelMarkup.Attr(content.Alt.NullEmpty() ?? file!.Alt ?? string.Empty);

        var cssClass = string.Equals(node!.Type, "logo", StringComparison.OrdinalIgnoreCase)
            ? "ec-img ec-logo"
            : "ec-img";

        // Trimming and lowercasing let " Zoom " count as "zoom", which gives the class "ec-img
        // ec-img--zoom". Any other value adds no modifier.
        var imageFit = (content.ImageFit ?? string.Empty).Trim().ToLowerInvariant();
        var hasFit = imageFit is "fit" or "zoom";
        if (imageFit == "fit")
        {
            cssClass += " ec-img--fit";
        }
        else if (imageFit == "zoom")
        {
            cssClass += " ec-img--zoom";
        }

        var img = $"<img class=\"{cssClass}\" src=\"{PanelMarkup.Attr(src)}\" alt=\"{alt}\" loading=\"lazy\" />";

        if (!string.IsNullOrWhiteSpace(content.Href))
        {
            // The link carries ec-img-link only when a fit or zoom mode is active; otherwise its
            // class attribute is empty.
            var linkCss = hasFit ? "ec-img-link" : "";
            return $"<a class=\"{linkCss}\" href=\"{PanelMarkup.Attr(content.Href)}\">{img}</a>";
        }

        return img;
    }
}
