/*
 * Loads a published topic by the node's topic id from the database. It renders the topic's title
 * as a heading and its body in a div, picking each value for the context language.
 */
using System.Text;
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Content.Topics;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders a "topic" panel: the published topic's title and body, resolved through
/// the language fallback chain.
/// </summary>
public class TopicPanelRenderer : IPanelRenderer
{
    private readonly SmartDbContext _db;

    public TopicPanelRenderer(SmartDbContext db)
    {
        _db = db;
    }

    public IEnumerable<string> PanelTypes => new[] { "topic" };

    public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
    {
        var topicId = node?.Content?.TopicId ?? 0;
        if (topicId <= 0)
        {
            return string.Empty;
        }

        // The query is untracked and matches only published topics, so an unpublished or missing
        // id renders nothing.
        var topic = await _db.Topics.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == topicId && t.IsPublished, ct);
        if (topic == null)
        {
            return string.Empty;
        }

        // With no context, the language id is 0. The title falls back from the localized value to
        // the topic's Title and then its SystemName; the body falls back to Body and then to
        // empty.
        var lang = ctx?.LanguageId ?? 0;
        var title = topic.GetLocalized(x => x.Title, lang).Value ?? topic.Title ?? topic.SystemName;
        var body = topic.GetLocalized(x => x.Body, lang).Value ?? topic.Body ?? string.Empty;

        var html = new StringBuilder();
        html.Append("<div class=\"ec-topic\">");
        if (!string.IsNullOrWhiteSpace(title))
        {
            // Only the title is HTML-encoded here; the body is appended into its div as it comes
            // from the topic.
            html.Append("<h2 class=\"ec-topic-title\">").Append(System.Net.WebUtility.HtmlEncode(title)).Append("</h2>");
        }

        html.Append("<div class=\"ec-topic-body\">").Append(body).Append("</div>");
        html.Append("</div>");

        return html.ToString();
    }
}
