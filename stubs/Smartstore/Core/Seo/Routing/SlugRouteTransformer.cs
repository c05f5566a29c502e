// Stand-in for the host platform (Smartstore): the dynamic route that resolves "/{slug}" through the UrlRecords.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Localization;

namespace Smartstore.Core.Seo.Routing
{
    public class SlugRouteTransformer : DynamicRouteValueTransformer
    {
        private static readonly object _lock = new();
        private static List<SlugRouter> _routers = new();

        public static IReadOnlyList<SlugRouter> Routers => _routers;

        /// <summary>Registers a router; a router of the same type replaces the earlier one.</summary>
        public static void RegisterRouter(SlugRouter router)
        {
            ArgumentNullException.ThrowIfNull(router);
            lock (_lock)
            {
                var list = _routers.Where(x => x.GetType() != router.GetType()).ToList();
                list.Add(router);
                _routers = list;
            }
        }

        /// <summary>
        /// Maps every registered router's routes (for URL generation only: they do not match requests) and the
        /// catch-all dynamic route "{**SeName}" at the lowest priority, which looks the slug up. Call it after the
        /// module starters ran their ConfigureServices and after the other routes were mapped.
        /// </summary>
        public static void MapDynamicRoute(IEndpointRouteBuilder endpoints, int order = 100_000)
        {
            foreach (var router in _routers)
            {
                router.MapRoutes(endpoints)?.Add(b => b.Metadata.Add(new SuppressMatchingMetadata()));
            }

            endpoints.MapDynamicControllerRoute<SlugRouteTransformer>("{**SeName}", null, order);
        }

        public override async ValueTask<RouteValueDictionary> TransformAsync(HttpContext httpContext, RouteValueDictionary values)
        {
            var path = values.TryGetValue("SeName", out var v) ? v?.ToString() : null;
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var services = httpContext.RequestServices;

            // A leading language code ("/de/my-page") is skipped.
            if (segments.Length == 2 && services.GetService<ILanguageService>()?.GetLanguageBySeoCode(segments[0]) != null)
                segments = segments[1..];
            if (segments.Length != 1)
                return null;

            var record = await services.GetRequiredService<IUrlService>().GetUrlRecordBySlugAsync(segments[0]);
            if (record == null)
                return null;

            foreach (var router in _routers)
            {
                var result = router.GetRouteValues(record, values, RouteTarget.PublicView);
                if (result != null)
                {
                    result["SeName"] = record.Slug;
                    return result;
                }
            }

            return null;
        }
    }
}
