// Stand-in for the host platform (Smartstore): localized controller routes and the request's URL policy.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core.Localization;

namespace Smartstore.Core.Seo.Routing
{
    /// <summary>The request path split into the language-code prefix (if any) and the rest.</summary>
    public class UrlPolicy
    {
        /// <summary>The path without a leading language code.</summary>
        public PathString Path { get; init; }

        /// <summary>The request path as requested.</summary>
        public PathString OriginalPath { get; init; }

        /// <summary>True when the path starts with the code of a published language ("/de/...").</summary>
        public bool IsLocalizedUrl { get; init; }

        public string CultureCode { get; init; }
    }

    public static class RoutingExtensions
    {
        /// <summary>Maps a conventional controller route (the stand-in has no language-prefixed URLs to add).</summary>
        public static IEndpointConventionBuilder MapLocalizedControllerRoute(this IEndpointRouteBuilder routes, string name, string pattern, object defaults)
            => routes.MapControllerRoute(name, pattern, defaults);

        public static UrlPolicy GetUrlPolicy(this HttpContext httpContext)
        {
            ArgumentNullException.ThrowIfNull(httpContext);
            if (httpContext.Items.TryGetValue(typeof(UrlPolicy), out var cached) && cached is UrlPolicy p)
                return p;

            var original = httpContext.Request.Path;
            var value = original.Value ?? string.Empty;
            var trimmed = value.TrimStart('/');
            var slash = trimmed.IndexOf('/');
            var first = slash < 0 ? trimmed : trimmed[..slash];

            UrlPolicy policy;
            var language = first.Length == 2 ? httpContext.RequestServices?.GetService<ILanguageService>()?.GetLanguageBySeoCode(first) : null;
            if (language != null && language.Published)
            {
                var rest = slash < 0 ? "/" : trimmed[slash..];
                policy = new UrlPolicy { Path = new PathString(rest), OriginalPath = original, IsLocalizedUrl = true, CultureCode = language.UniqueSeoCode };
            }
            else
            {
                policy = new UrlPolicy { Path = original, OriginalPath = original, IsLocalizedUrl = false };
            }

            httpContext.Items[typeof(UrlPolicy)] = policy;
            return policy;
        }
    }
}
