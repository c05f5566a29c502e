/*
 * Builds a slider from a list of media image ids. Each id is resolved to a URL one after another,
 * and each valid image becomes a slide div. The node's options choose the wrapper's mode, fit and
 * maximize classes and its data-interval value.
 */
using System.Text;
using QUALARA.EasyCreator.Services.Layout;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders a "pictureslider" panel from the configured media images. Unset options
/// fall back to an interval of 0 and auto/fit/maximize off.
/// </summary>
public class PictureSliderPanelRenderer : IPanelRenderer
{
    private readonly IMediaService _mediaService;

    public PictureSliderPanelRenderer(IMediaService mediaService)
    {
        _mediaService = mediaService;
    }

    public IEnumerable<string> PanelTypes => new[] { "pictureslider" };

    public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var ids = node?.Content?.ImageIds;
        if (ids == null || ids.Count == 0)
        {
            return string.Empty;
        }

        // SliderMode and ImageFit are matched case-insensitively against "single" and "fit"; any
        // other value leaves that mode off.
        var interval = node!.Content?.SliderInterval ?? 0;
        var single = string.Equals(node.Content?.SliderMode, "single", StringComparison.OrdinalIgnoreCase);
        var fit = string.Equals(node.Content?.ImageFit, "fit", StringComparison.OrdinalIgnoreCase);
        var allowMax = node.Content?.AllowMaximize ?? false;

        var slides = new StringBuilder();
        var any = false;
        foreach (var id in ids)
        {
            // Non-positive ids and files without a URL are skipped. For example, ids [0, 5, 7]
            // where 7 has no URL yield a single slide.
            if (id <= 0)
            {
                continue;
            }

            var file = await _mediaService.GetFileByIdAsync(id);
            var src = file?.GetUrl();
            if (string.IsNullOrEmpty(src))
            {
                continue;
            }

            var alt = PanelMarkup.Attr(file!.Alt ?? string.Empty);
            var srcAttr = PanelMarkup.Attr(src);
            slides.Append("<div class=\"ec-pic-slide\"><img src=\"").Append(srcAttr)
                  .Append("\" alt=\"").Append(alt).Append("\" loading=\"lazy\"");
            if (allowMax)
            {
                // With maximize on, each image repeats its own URL in data-ec-full.
                slides.Append(" data-ec-full=\"").Append(srcAttr).Append('"');
            }

            slides.Append(" /></div>");
            any = true;
        }

        // If every id was skipped, the whole slider is dropped instead of emitting an empty frame.
        if (!any)
        {
            return string.Empty;
        }

        var modeCls = single ? " ec-slider--single" : "";
        var fitCls = fit ? " ec-slider--fit" : "";
        var maxCls = allowMax ? " ec-slider--maximize" : "";
        // Example: single mode with fit gives the class "ec-slider ec-slider--pic
        // ec-slider--single ec-slider--fit" and, with no interval set, data-interval="0".
        return "<div class=\"ec-slider ec-slider--pic" + modeCls + fitCls + maxCls + "\" data-interval=\"" + interval + "\">" +
               "<button class=\"ec-slider-prev\" type=\"button\" aria-label=\"prev\">‹</button>" +
               "<div class=\"ec-slider-viewport\"><div class=\"ec-slider-track\">" + slides + "</div></div>" +
               "<button class=\"ec-slider-next\" type=\"button\" aria-label=\"next\">›</button>" +
               "<div class=\"ec-slider-dots\"></div></div>";
    }
}
