// Stand-in for the host platform (Smartstore): menu link expressions ("schema:target"), link providers and the resolver.
using Microsoft.Extensions.Logging;
using Smartstore.Core.Seo;

namespace Smartstore.Core.Content.Menus
{
    public enum LinkStatus
    {
        Ok,
        Forbidden,
        NotFound,
        Hidden
    }

    public class LinkBuilderMetadata
    {
        public string Schema { get; set; }
        public string Icon { get; set; }
        public string ResKey { get; set; }
        public int Order { get; set; }
    }

    /// <summary>A parsed link expression "schema:target[?query]", e.g. "crseasycreator-page:12".</summary>
    public class LinkExpression
    {
        public string RawExpression { get; init; }
        public string Schema { get; init; }
        public string Target { get; init; }
        public string Query { get; init; }

        public static LinkExpression Parse(string expression)
        {
            expression = expression?.Trim() ?? string.Empty;
            var colon = expression.IndexOf(':');
            var schema = colon > 0 ? expression[..colon].Trim() : null;
            var rest = colon > 0 ? expression[(colon + 1)..] : expression;
            string query = null;
            var q = rest.IndexOf('?');
            if (q >= 0 && schema != null)
            {
                query = rest[(q + 1)..];
                rest = rest[..q];
            }
            return new LinkExpression { RawExpression = expression, Schema = schema, Target = rest.Trim(), Query = query };
        }

        public override string ToString() => RawExpression;
    }

    public class LinkTranslatorEntitySummary
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool Published { get; set; }
        public bool SubjectToAcl { get; set; }
        public bool LimitedToStores { get; set; }
        public string[] LocalizedPropertyNames { get; set; }
    }

    public class LinkTranslationResult
    {
        public LinkTranslatorEntitySummary EntitySummary { get; set; }
        public string EntityName { get; set; }
        public Type EntityType { get; set; }
        public LinkStatus Status { get; set; }

        /// <summary>The URL, if the provider knows it; else the resolver builds it from the entity's slug.</summary>
        public string Link { get; set; }
    }

    public interface ILinkProvider
    {
        int Order { get; }
        IEnumerable<LinkBuilderMetadata> GetBuilderMetadata();

        /// <summary>Null when the expression's schema is not this provider's.</summary>
        Task<LinkTranslationResult> TranslateAsync(LinkExpression expression, int storeId, int languageId);
    }

    public class LinkResolutionResult
    {
        public LinkExpression Expression { get; init; }
        public LinkStatus Status { get; init; }
        public string Link { get; init; }
        public string Label { get; init; }
        public LinkTranslationResult Translation { get; init; }
    }

    public interface ILinkResolver
    {
        /// <summary>Metadata of every registered provider, by provider order.</summary>
        IEnumerable<LinkBuilderMetadata> GetBuilderMetadata();

        /// <summary>
        /// Resolves "schema:target" through the registered ILinkProviders (by Order); the first non-null translation
        /// wins. An expression without a schema, or with schema "url", is the URL itself.
        /// </summary>
        Task<LinkResolutionResult> ResolveAsync(string expression, int storeId = 0, int languageId = 0);
    }

    public class LinkResolver : ILinkResolver
    {
        private readonly IEnumerable<ILinkProvider> _providers;
        private readonly IUrlService _urlService;
        private readonly IWorkContext _workContext;
        private readonly ILogger<LinkResolver> _logger;

        public LinkResolver(IEnumerable<ILinkProvider> providers, IUrlService urlService, IWorkContext workContext, ILogger<LinkResolver> logger)
        {
            _providers = providers;
            _urlService = urlService;
            _workContext = workContext;
            _logger = logger;
        }

        public IEnumerable<LinkBuilderMetadata> GetBuilderMetadata()
            => _providers.OrderBy(x => x.Order).SelectMany(x => x.GetBuilderMetadata() ?? Enumerable.Empty<LinkBuilderMetadata>()).ToList();

        public async Task<LinkResolutionResult> ResolveAsync(string expression, int storeId = 0, int languageId = 0)
        {
            var expr = LinkExpression.Parse(expression);
            if (expr.Schema == null || string.Equals(expr.Schema, "url", StringComparison.OrdinalIgnoreCase)
                || string.Equals(expr.Schema, "http", StringComparison.OrdinalIgnoreCase) || string.Equals(expr.Schema, "https", StringComparison.OrdinalIgnoreCase))
            {
                var url = string.Equals(expr.Schema, "url", StringComparison.OrdinalIgnoreCase) ? expr.Target : expr.RawExpression;
                return new LinkResolutionResult { Expression = expr, Status = LinkStatus.Ok, Link = url, Label = url };
            }

            if (languageId <= 0)
                languageId = _workContext.WorkingLanguage?.Id ?? 0;

            foreach (var provider in _providers.OrderBy(x => x.Order))
            {
                LinkTranslationResult translation;
                try
                {
                    translation = await provider.TranslateAsync(expr, storeId, languageId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Link provider {Provider} failed for '{Expression}'", provider.GetType().Name, expression);
                    continue;
                }

                if (translation == null)
                    continue;

                var link = translation.Link;
                if (link == null && translation.EntitySummary != null && translation.EntityName != null)
                {
                    var slug = await _urlService.GetActiveSlugAsync(translation.EntitySummary.Id, translation.EntityName, languageId);
                    if (string.IsNullOrEmpty(slug))
                        slug = await _urlService.GetActiveSlugAsync(translation.EntitySummary.Id, translation.EntityName, 0);
                    if (!string.IsNullOrEmpty(slug))
                        link = "/" + slug;
                }

                // Unlike the real Smartstore resolver, this stub never checks the summary's
                // SubjectToAcl or LimitedToStores flags against the current customer and store, so
                // Forbidden appears only when a provider sets that status itself.
                return new LinkResolutionResult
                {
                    Expression = expr,
                    Status = translation.EntitySummary == null ? LinkStatus.NotFound : translation.Status,
                    Link = link,
                    Label = translation.EntitySummary?.Title ?? translation.EntitySummary?.Name,
                    Translation = translation
                };
            }

            return new LinkResolutionResult { Expression = expr, Status = LinkStatus.NotFound };
        }
    }
}
