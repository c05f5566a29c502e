namespace QUALARA.EasyCreator.Services.Templates;

/// <summary>
/// Fills a template's HTML by replacing per-slot placeholders, then strips any placeholder left
/// over so none reach the page.
/// </summary>
public static class SlotComposer
{
    public static string Compose(EasyTemplate template, IDictionary<string, string> values)
    {
        if (template is null) return string.Empty;

        var html = template.Html ?? string.Empty;

        // A null map is treated as empty, so every defined slot renders as empty text.
        values ??= new Dictionary<string, string>();

        foreach (var slot in template.Slots ?? new List<EasySlot>())
        {
            // A slot missing from values is not an error; it renders as empty, exactly like a
            // blank value.
            values.TryGetValue(slot.Name, out var raw);
            raw ??= string.Empty;

            // {{slot:Name}} → rendered fragment
            html = html.Replace("{{slot:" + slot.Name + "}}", RenderFragment(slot, raw));

            // {{url:Name}} → raw URL / embed URL (useful for href/src attributes)
            html = html.Replace("{{url:" + slot.Name + "}}", RenderUrl(slot, raw));
        }

        // Drop template placeholders for slots that are not defined on this template.
        html = LeftoverPlaceholder.Replace(html, string.Empty);

        return html;
    }

    // Matches any residual `{{slot:Name}}` / `{{url:Name}}` after the per-slot
    // passes above. Other `{{...}}` content is left untouched.
    private static readonly System.Text.RegularExpressions.Regex LeftoverPlaceholder =
        new(@"\{\{(?:slot|url):[^}]+\}\}", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Blank or whitespace-only values render nothing for every slot type. Html slots are passed
    /// through verbatim; every other type is encoded or wrapped.
    /// </summary>
    private static string RenderFragment(EasySlot slot, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        return slot.Type switch
        {
            SlotType.Text => System.Net.WebUtility.HtmlEncode(value),
            SlotType.Html => value,
            SlotType.Image => $"<img src=\"{AttrEncode(value)}\" alt=\"\" loading=\"lazy\" />",
            SlotType.Video =>
                ToVideoEmbedUrl(value) is { Length: > 0 } video
                    ? ResponsiveIframe(video, "ec-embed ec-embed--video", allowFullscreen: true)
                    : string.Empty,
            SlotType.Map =>
                ToMapEmbedUrl(value) is { Length: > 0 } map
                    ? ResponsiveIframe(map, "ec-embed ec-embed--map", allowFullscreen: false)
                    : string.Empty,
            _ => System.Net.WebUtility.HtmlEncode(value),
        };
    }

    /// <summary>Raw URL form (without the &lt;img&gt; / &lt;iframe&gt; wrapping) — used for `attr` placements like &lt;a href="{{url:link}}"&gt;.</summary>
    private static string RenderUrl(EasySlot slot, string value)
    {
        // Same blank rule as the fragment form; Video and Map yield empty when the input is not
        // recognised, because the converters return empty.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return slot.Type switch
        {
            SlotType.Image => AttrEncode(value),
            SlotType.Video => AttrEncode(ToVideoEmbedUrl(value)),
            SlotType.Map => AttrEncode(ToMapEmbedUrl(value)),
            _ => AttrEncode(value),
        };
    }

    // -------------------------------------------------------------------- helpers

    private static string ResponsiveIframe(string url, string cssClass, bool allowFullscreen)
    {
        var fs = allowFullscreen ? " allowfullscreen" : string.Empty;
        return $"<div class=\"{cssClass}\">" +
               $"<iframe src=\"{AttrEncode(url)}\" " +
               $"frameborder=\"0\" loading=\"lazy\"{fs} " +
               $"allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\"></iframe>" +
               "</div>";
    }

    /// <summary>
    /// Recognises standard YouTube/Vimeo URLs and returns the privacy-friendly
    /// embed URL. If the input already looks like an `/embed/` URL it is returned
    /// untouched. Anything else returns empty (the caller can decide a default).
    /// </summary>
    public static string ToVideoEmbedUrl(string? raw)
    {
        // Whitespace around the input is trimmed before matching, so " youtu.be/abc123 " still
        // converts.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        raw = raw.Trim();

        // Already embed-shaped — trust it.
        if (raw.Contains("youtube.com/embed/", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("youtube-nocookie.com/embed/", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("player.vimeo.com/video/", StringComparison.OrdinalIgnoreCase))
        {
            return raw;
        }

        // https://www.youtube.com/watch?v=VIDEO_ID  or  https://youtu.be/VIDEO_ID
        var ytMatch = System.Text.RegularExpressions.Regex.Match(raw,
            @"(?:youtube\.com/(?:watch\?v=|shorts/)|youtu\.be/)([A-Za-z0-9_\-]{6,})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Watch, shorts and youtu.be links all become the same nocookie embed; an id shorter than
        // six characters does not match.
        if (ytMatch.Success)
            return $"https://www.youtube-nocookie.com/embed/{ytMatch.Groups[1].Value}";

        // https://vimeo.com/123456789
        var vimeoMatch = System.Text.RegularExpressions.Regex.Match(raw,
            @"vimeo\.com/(?:video/)?(\d{5,})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Needs at least five digits, so vimeo.com/1234 falls through to empty.
        if (vimeoMatch.Success)
            return $"https://player.vimeo.com/video/{vimeoMatch.Groups[1].Value}";

        return string.Empty; // unrecognised — safer to render nothing than a broken iframe
    }

    /// <summary>
    /// Accepts either a fully-qualified Google Maps embed URL (returned untouched) or
    /// a plain address / place query. For a plain query the standard non-API embed
    /// pattern is built — no Google API key required.
    /// </summary>
    public static string ToMapEmbedUrl(string? raw, int zoom = 14)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        raw = raw.Trim();

        // Only these two prefixes pass through unchanged; any other URL is treated as a search
        // query and escaped.
        if (raw.StartsWith("https://www.google.com/maps", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://maps.google.com/maps", StringComparison.OrdinalIgnoreCase))
        {
            return raw; // already an embed-ready URL
        }

        // Zoom outside 1..21 falls back to 14, e.g. zoom 0 or 30 gives z=14.
        var z = zoom is >= 1 and <= 21 ? zoom : 14;
        // Escaping keeps spaces and ampersands inside q, e.g. "A & B" becomes q=A%20%26%20B.
        var encoded = Uri.EscapeDataString(raw);
        return $"https://maps.google.com/maps?q={encoded}&z={z}&ie=UTF8&iwloc=&output=embed";
    }

    /// <summary>
    /// HtmlEncode quotes the double quote, so a value cannot close the surrounding src or href
    /// attribute.
    /// </summary>
    private static string AttrEncode(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
