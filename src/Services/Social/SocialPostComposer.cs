using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Extensions;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Seo;
using Smartstore.Core.Stores;

namespace QUALARA.EasyCreator.Services.Social;

/// <summary>
/// Builds a channel-aware message body for a story. Per-channel message templates
/// may live on SocialChannelAccount.MessageTemplate; otherwise falls back to the
/// global EasyCreatorSettings.SocialPostingDefaultTemplate. If neither is set,
/// formats a sensible default.
///
/// Tokens recognised: {title}, {teaser}, {url}, {hashtags}.
/// </summary>
public class SocialPostComposer : ISocialPostComposer
{
    private const int XCharLimit = 280;

    private readonly IUrlService _urlService;
    private readonly IMediaService _mediaService;
    private readonly IStoreContext _storeContext;
    private readonly EasyCreatorSettings _settings;

    public SocialPostComposer(
        IUrlService urlService,
        IMediaService mediaService,
        IStoreContext storeContext,
        EasyCreatorSettings settings)
    {
        _urlService = urlService;
        _mediaService = mediaService;
        _storeContext = storeContext;
        _settings = settings;
    }

    public async Task<SocialPostRequest> BuildAsync(
        EasyStory story,
        SocialChannelAccount account,
        CancellationToken ct = default)
    {
        // Lower-casing makes the "x" comparison and the {channel} UTM value case-insensitive; a
        // null channel becomes "other".
        var channel = (account.Channel ?? "other").ToLowerInvariant();

        var title = story.Title.NullEmpty() ?? story.SystemName ?? ("#" + story.Id);
        var teaser = story.Excerpt.GetExcerptOrAuto(story.HtmlCache);
        var tags = story.Tags.ParseTags();
        // Links point at the account's own store; an account for every store (0) or for a store
        // that is gone uses the current one.
        var store = _storeContext.GetAllStores().FirstOrDefault(s => s.Id == account.StoreId) ?? _storeContext.CurrentStore;
        var url = await BuildAbsoluteUrlAsync(story, channel, store);
        var image = await BuildImageUrlAsync(story, store);

        // Hyphens are removed so that "summer-sale" becomes "#summersale". Tags that slugify to
        // nothing leave a bare "#" of length 1, which is dropped.
        var hashtags = string.Join(" ",
            tags.Select(t => "#" + t.SlugifyTag().Replace("-", string.Empty))
                .Where(t => t.Length > 1));

        // Used only when neither the per-account message template nor the
        // global default template is set.
        var template = account.MessageTemplate.NullEmpty()
                       ?? _settings.SocialPostingDefaultTemplate.NullEmpty()
                       ?? "{title}\n\n{teaser}\n\n{url} {hashtags}";

        // Tokens are replaced in this order, so text substituted early (a title containing
        // "{url}", say) is expanded again by a later step. Tokens missing from the template are
        // simply dropped; a null teaser or url leaves an empty gap before Trim.
        var message = template
            .Replace("{title}",    title)
            .Replace("{teaser}",   teaser ?? string.Empty)
            .Replace("{url}",      url    ?? string.Empty)
            .Replace("{hashtags}", hashtags)
            .Trim();

        // Hard-trim for X specifically — keeps free-text templates safe.
        if (channel == "x" && message.Length > XCharLimit)
            message = message[..(XCharLimit - 1)].TrimEnd() + "…";

        return new SocialPostRequest
        {
            StoryId = story.Id,
            Title = title,
            Message = message,
            Url = url,
            ImageUrl = image,
            Tags = tags,
            Channel = channel
        };
    }

    private async Task<string> BuildAbsoluteUrlAsync(EasyStory story, string channel, Store store)
    {
        var slug = await _urlService.GetActiveSlugAsync(story.Id, "EasyStory");
        // Without an active slug there is no link at all, and no UTM tail is added.
        if (string.IsNullOrEmpty(slug)) return null;

        // With no store URL the result is root-relative, e.g. "/my-story".
        var baseUrl = store?.Url?.TrimEnd('/') ?? string.Empty;
        var rel = baseUrl + "/" + slug.TrimStart('/');

        // Optional UTM tail from settings; {channel} is replaced with the channel name.
        var utmTpl = _settings.SocialPostingUtm.NullEmpty();
        if (utmTpl != null)
        {
            utmTpl = utmTpl.Replace("{channel}", channel);
            // Leading '?' or '&' are stripped from the template so that "?utm_source={channel}"
            // and "utm_source={channel}" give the same result.
            rel += (rel.Contains('?') ? "&" : "?") + utmTpl.TrimStart('?', '&');
        }

        return rel;
    }

    private async Task<string> BuildImageUrlAsync(EasyStory story, Store store)
    {
        // Pref 1: explicit featured-media attachment (admin-set).
        if (story.FeaturedMediaFileId is > 0)
        {
            var file = await _mediaService.GetFileByIdAsync(story.FeaturedMediaFileId.Value);
            var url = file?.GetUrl(0, string.Empty);
            return url.HasValue() ? MakeAbsolute(url, store) : null;
        }

        // Pref 2: first <img> or url(...) across HTML + CSS.
        var firstUrl = BlogTextExtensions.ExtractFirstImageUrl(story.HtmlCache, story.CssCache);
        return firstUrl.IsEmpty() ? null : MakeAbsolute(firstUrl, store);
    }

    private string MakeAbsolute(string relativeOrAbsolute, Store store)
    {
        if (relativeOrAbsolute.IsEmpty()) return null;
        // Only http and https are treated as absolute. Protocol-relative "//host/x" would get the
        // store base prefixed.
        if (relativeOrAbsolute.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || relativeOrAbsolute.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return relativeOrAbsolute;

        var baseUrl = store?.Url?.TrimEnd('/') ?? string.Empty;
        return baseUrl + "/" + relativeOrAbsolute.TrimStart('/');
    }
}
