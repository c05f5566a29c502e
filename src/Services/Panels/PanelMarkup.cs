using Smartstore;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// HTML-escaping + embed/button fragment helpers shared by the panel renderers.
/// </summary>
internal static class PanelMarkup
{
    /// <summary>HTML-encodes a value; null is treated as empty.</summary>
    public static string Attr(string? s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Responsive iframe wrapper
    /// (`&lt;div class="{cssClass}"&gt;&lt;iframe ...&gt;&lt;/iframe&gt;&lt;/div&gt;).
    /// </summary>
    public static string ResponsiveIframe(string url, string cssClass, bool allowFullscreen)
    {
        var fullscreen = allowFullscreen ? " allowfullscreen" : string.Empty;
        return $"<div class=\"{cssClass}\"><iframe src=\"{Attr(url)}\" " +
               $"frameborder=\"0\" loading=\"lazy\"{fullscreen} " +
               $"allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\"></iframe></div>";
    }

    /// <summary>
    /// Bootstrap button class for the four panel styles.
    /// </summary>
    public static string ButtonClass(string? style) => (style ?? "primary").Trim().ToLowerInvariant() switch
    {
        "secondary" => "btn btn-secondary",
        "outline" => "btn btn-outline-primary",
        "link" => "btn btn-link",
        _ => "btn btn-primary"
    };
}
