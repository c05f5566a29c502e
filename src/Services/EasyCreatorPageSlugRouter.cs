/*
 * Routes URL records whose EntityName is "EasyStory" to the PageDetails action of the
 * EasyCreatorPage controller. It also registers the localized route built from that entity name's
 * URL pattern. GetRouteValues returns null for edit targets and for any other entity name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Smartstore.Core.Seo;
using Smartstore.Core.Seo.Routing;

namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Slug-Router für EasyCreator-Pages (UrlRecord.EntityName = "EasyStory").
    /// Liefert Route-Werte: area (leer), controller EasyCreatorPage, action PageDetails, storyId, entity.
    /// </summary>
    public class EasyCreatorPageSlugRouter : SlugRouter
    {
        /// <summary>
        /// Compared case-insensitively with UrlRecord.EntityName and also fed to UrlPatternFor, so
        /// both paths depend on this one value.
        /// </summary>
        public const string UrlRecordEntityName = "EasyStory";

        public override RouteValueDictionary GetRouteValues(
            UrlRecord urlRecord,
            RouteValueDictionary values,
            RouteTarget routeTarget = RouteTarget.PublicView)
        {
            // No route values are produced for the edit target, only for other targets such as the
            // public view.
            if (routeTarget == RouteTarget.Edit)
            {
                return null;
            }

            if (!string.Equals(urlRecord.EntityName, UrlRecordEntityName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // storyId carries the record's EntityId, and entity hands the whole UrlRecord to the
            // action.
            return new RouteValueDictionary
            {
                { "area", string.Empty },
                { "controller", "EasyCreatorPage" },
                { "action", nameof(Controllers.EasyCreatorPageController.PageDetails) },
                { "storyId", urlRecord.EntityId },
                { "entity", urlRecord }
            };
        }

        public override IEndpointConventionBuilder MapRoutes(IEndpointRouteBuilder routes)
        {
            return routes.MapLocalizedControllerRoute(
                "EasyCreatorPage",
                UrlPatternFor(UrlRecordEntityName),
                new { controller = "EasyCreatorPage", action = nameof(Controllers.EasyCreatorPageController.PageDetails) });
        }
    }
}
