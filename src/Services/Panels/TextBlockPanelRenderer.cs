using System.Net;
using System.Text;
using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders the "textblock" panel: an optional title line, an optional
/// subtitle line, and the multi-line body text, each with its own inline-style formatting.
/// </summary>
/// <remarks>
/// Inline styles are safe here: the renderer HTML-encodes every value, each colour is
/// re-validated as a #RRGGBB hex triplet, each font comes from the <see cref="TextBlockFonts"/>
/// name map, and each size from a whitelist - so no raw admin string is ever stitched into the
/// style attribute.
/// </remarks>
public class TextBlockPanelRenderer : IPanelRenderer
{
    /// <inheritdoc />
    public IEnumerable<string> PanelTypes => new[] { "textblock" };

    /// <inheritdoc />
    public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var content = node?.Content;
        // A node without content, or with title, subtitle and text all blank, renders nothing.
        if (content == null)
        {
            return Task.FromResult(string.Empty);
        }

        var hasTitle = !string.IsNullOrWhiteSpace(content.Title);
        var hasSubtitle = !string.IsNullOrWhiteSpace(content.Subtitle);
        var hasText = !string.IsNullOrWhiteSpace(content.Text);
        if (!hasTitle && !hasSubtitle && !hasText)
        {
            return Task.FromResult(string.Empty);
        }

        // Each part is written only when it is non-blank; the order is always title, subtitle,
        // then body.
        var html = new StringBuilder("<div class=\"ec-textblock\">");
        if (hasTitle)
        {
            // Every style fragment begins with a semicolon, so the base declarations need no
            // trailing one and the fragments can be chained in any order.
            html.Append("<div class=\"ec-tb-title\" style=\"font-size:").Append(FontSize(content.TitleSize, "XL"))
                .Append(";font-weight:600;line-height:1.2").Append(FontCss(content.TitleFont)).Append(ColorCss(content.UseTitleColor, content.TitleColor))
                .Append(AlignCss(content.TitleAlign)).Append("\">")
                .Append(WebUtility.HtmlEncode(content.Title)).Append("</div>");
        }

        if (hasSubtitle)
        {
            html.Append("<div class=\"ec-tb-subtitle\" style=\"font-size:").Append(FontSize(content.SubtitleSize, "L"))
                .Append(";opacity:.85;line-height:1.25").Append(FontCss(content.SubtitleFont)).Append(ColorCss(content.UseSubtitleColor, content.SubtitleColor))
                .Append(AlignCss(content.SubtitleAlign)).Append("\">")
                .Append(WebUtility.HtmlEncode(content.Subtitle)).Append("</div>");
        }

        if (hasText)
        {
            // pre-wrap keeps the body's line breaks and spaces visible without converting them to
            // br tags.
            html.Append("<div class=\"ec-tb-content\" style=\"font-size:").Append(FontSize(content.TextSize, "M"))
                .Append(";white-space:pre-wrap;line-height:1.5").Append(FontCss(content.TextFont)).Append(ColorCss(content.UseTextColor, content.TextColor))
                .Append(AlignCss(content.TextAlign)).Append("\">")
                .Append(WebUtility.HtmlEncode(content.Text)).Append("</div>");
        }

        html.Append("</div>");
        return Task.FromResult(html.ToString());
    }

    /// <summary>";font-family:…" for a known font name; empty otherwise (browser default).</summary>
    private static string FontCss(string? fontName)
    {
        var stack = TextBlockFonts.Stack(fontName);
        return stack != null ? ";font-family:" + stack : string.Empty;
    }

    /// <summary>";color:#RRGGBB" only when the flag is set AND the value is a safe #RRGGBB; empty otherwise.</summary>
    private static string ColorCss(bool use, string? color)
    {
        // The colour is written only when its flag is set and the value passes the hex check;
        // "#1a2B3c" passes, while "red" or "#abc" produce no colour.
        return use && IsHexColor(color) ? ";color:" + color!.Trim() : string.Empty;
    }

    /// <summary>";text-align:…" for center/right; empty otherwise.</summary>
    private static string AlignCss(string? align)
    {
        // Left and unknown values produce no declaration, leaving the default alignment.
        return (align ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "center" => ";text-align:center",
            "right" => ";text-align:right",
            _ => string.Empty
        };
    }

    /// <summary>Whitelisted CSS font-size for a size label; unknown labels get the medium size.</summary>
    private static string FontSize(string? size, string fallback)
    {
        // A blank size uses the part's fallback, such as "XL" for titles; an unrecognized label
        // such as "huge" yields 1.1rem, the same as "M".
        return (string.IsNullOrWhiteSpace(size) ? fallback : size).Trim().ToUpperInvariant() switch
        {
            "XS" => "0.75rem",
            "S" => "0.9rem",
            "M" => "1.1rem",
            "L" => "1.6rem",
            "XL" => "2.25rem",
            "XXL" => "3rem",
            _ => "1.1rem"
        };
    }

    /// <summary>True only for a 7-char #RRGGBB triplet - the defensive validation.</summary>
    private static bool IsHexColor(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        s = s.Trim();
        // Exactly seven characters are required, so the three-digit shorthand and alpha forms are
        // rejected.
        if (s.Length != 7 || s[0] != '#')
        {
            return false;
        }

        for (var i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(s[i]))
            {
                return false;
            }
        }

        return true;
    }
}
