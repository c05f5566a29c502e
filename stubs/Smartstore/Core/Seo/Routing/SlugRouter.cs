// Stand-in for the host platform (Smartstore): slug routers (entity slug -> controller route values).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Smartstore.Core.Seo.Routing
{
    public enum RouteTarget
    {
        PublicView,
        Edit
    }

    /// <summary>
    /// Turns the UrlRecord of a requested slug into route values (null = not this router's entity). MapRoutes maps
    /// the router's named routes; SlugRouteTransformer.MapDynamicRoute keeps them for URL generation only, the
    /// request matching goes through the slug lookup.
    /// </summary>
    public abstract class SlugRouter
    {
        public abstract RouteValueDictionary GetRouteValues(UrlRecord urlRecord, RouteValueDictionary values, RouteTarget routeTarget = RouteTarget.PublicView);

        public abstract IEndpointConventionBuilder MapRoutes(IEndpointRouteBuilder routes);

        /// <summary>The URL pattern of an entity's slug URL: the slug is the whole path.</summary>
        public static string UrlPatternFor(string entityName) => "{SeName}";
    }
}
