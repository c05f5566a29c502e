/*
 * Renders either an HTML5 video element for a media file or an iframe player for an external URL,
 * chosen by the node's video source. Autoplay and loop flags become element attributes on the file
 * path and query parameters on the embed path.
 */
using QUALARA.EasyCreator.Services.Layout;
using QUALARA.EasyCreator.Services.Templates;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders a "video"/"youtube" panel with the video-vs-file switch folded in.
/// </summary>
public class VideoPanelRenderer : IPanelRenderer
{
    private readonly IMediaService _mediaService;

    public VideoPanelRenderer(IMediaService mediaService)
    {
        _mediaService = mediaService;
    }

    public IEnumerable<string> PanelTypes => new[] { "video", "youtube" };

    public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var content = node?.Content;
        if (content == null)
        {
            return string.Empty;
        }

        // An empty source means "youtube", and any value other than "file" takes the embed path
        // below.
        var source = (content.VideoSource.NullEmpty()?.ToLowerInvariant()) ?? "youtube";
        if (source == "file")
        {
            if (!(content.FileId > 0))
            {
                return string.Empty;
            }

            var file = await _mediaService.GetFileByIdAsync(content.FileId.Value);
            var src = file?.GetUrl();
            if (string.IsNullOrEmpty(src))
            {
                return string.Empty;
            }

            // The source type is the file's MIME type, or video/mp4 when that is empty.
            var mime = PanelMarkup.Attr(file!.MimeType.NullEmpty() ?? "video/mp4");

            // Autoplay/loop flags on the <video> element.
            var flags = string.Empty;
            if (content.VideoAutoplay)
            {
                // Autoplay also adds muted and playsinline, since browsers commonly autoplay only
                // muted video.
                flags += " autoplay muted playsinline";
            }

            if (content.VideoLoop)
            {
                flags += " loop";
            }

            return $"<video class=\"ec-embed ec-embed--video\" controls preload=\"metadata\"{flags}>" +
                   $"<source src=\"{PanelMarkup.Attr(src)}\" type=\"{mime}\"></video>";
        }

        var base_ = SlotComposer.ToVideoEmbedUrl(content.Url);
        // The embed URL comes from SlotComposer and may be null. ApplyEmbedParams passes null
        // through, and a null or empty result renders nothing.
        var url = ApplyEmbedParams(base_, content.VideoAutoplay, content.VideoLoop);
        if (string.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        return PanelMarkup.ResponsiveIframe(url, "ec-embed ec-embed--video", allowFullscreen: true);
    }

    /// <summary>
    /// Tick state is baked into the URL as embed params (YouTube /
    /// youtu.be / youtube-nocookie: autoplay/mute/loop+playlist; Vimeo player: autoplay/muted/loop),
    /// so the iframe honours it.
    /// </summary>
    private static string? ApplyEmbedParams(string? embed, bool autoplay, bool loop)
    {
        // With neither flag set, the URL is returned unchanged.
        if (string.IsNullOrEmpty(embed) || (!autoplay && !loop))
        {
            return embed;
        }

        // Vimeo player URLs get muted=1 instead of mute=1. A URL counts as a YouTube embed when it
        // contains /embed/ anywhere.
        var isVimeo = embed.Contains("player.vimeo.com/video/", StringComparison.OrdinalIgnoreCase);
        var isYoutubeEmbed = embed.Contains("/embed/", StringComparison.OrdinalIgnoreCase);
        var qs = new List<string>();

        if (autoplay)
        {
            qs.Add("autoplay=1");
            qs.Add(isVimeo ? "muted=1" : "mute=1");
        }

        if (loop)
        {
            qs.Add("loop=1");
            if (isYoutubeEmbed)
            {
                // YouTube loop needs playlist=<videoId> repeated.
                const string marker = "/embed/";
                var idx = embed.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // The id is the text after /embed/ up to any query string, with slashes
                    // trimmed, so ".../embed/abc?rel=0" gives "abc".
                    var tail = embed.Substring(idx + marker.Length);
                    var qIdx = tail.IndexOf('?');
                    if (qIdx >= 0)
                    {
                        tail = tail.Substring(0, qIdx);
                    }

                    tail = tail.Trim('/');
                    if (tail.Length > 0)
                    {
                        qs.Add("playlist=" + tail);
                    }
                }
            }
        }

        if (qs.Count == 0)
        {
            return embed;
        }

        // Parameters are joined to an existing query with & or start a new one with ?. For
        // example, ".../embed/abc?rel=0" with loop only becomes
        // ".../embed/abc?rel=0&loop=1&playlist=abc".
        var sep = embed.Contains('?') ? "&" : "?";
        return embed + sep + string.Join("&", qs);
    }
}
