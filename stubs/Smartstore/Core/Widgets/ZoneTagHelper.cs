// Stand-in for the host platform (Smartstore): widget zone rendering (<zone name="..."> tag helper, Html.ZoneAsync helper).
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Core.Widgets
{
    public static class WidgetZoneRenderer
    {
        /// <summary>
        /// Asks every registered IWidgetSource (public area = request area is not "Admin") and the IWidgetProvider
        /// registrations for the zone, orders the widgets by Order and renders them one after the other.
        /// </summary>
        public static async Task<IHtmlContent> RenderZoneAsync(ViewContext viewContext, string zoneName, object model = null)
        {
            KnownWidgetZones.MarkRendered(zoneName);

            var services = viewContext.HttpContext.RequestServices;
            var zone = new WidgetZone(zoneName, model);
            var area = viewContext.RouteData.Values["area"] as string;
            var isPublicArea = !string.Equals(area, "Admin", StringComparison.OrdinalIgnoreCase);

            var widgets = new List<Widget>();
            foreach (var source in services.GetServices<IWidgetSource>().OrderBy(s => s.Order))
            {
                var result = await source.GetWidgetsAsync(zone, isPublicArea, model);
                if (result != null)
                    widgets.AddRange(result.Where(w => w != null));
            }
            widgets.AddRange(services.GetRequiredService<IWidgetProvider>().GetWidgets(zoneName));

            var builder = new HtmlContentBuilder();
            var keys = new HashSet<string>();
            foreach (var widget in widgets.OrderBy(w => w.Order))
            {
                if (widget.Key != null && !keys.Add(widget.Key))
                    continue;
                builder.AppendHtml(await widget.InvokeAsync(viewContext, model));
            }
            return builder;
        }

        public static Task<IHtmlContent> ZoneAsync(this IHtmlHelper html, string zoneName, object model = null)
            => RenderZoneAsync(html.ViewContext, zoneName, model);
    }

    /// <summary>Renders a widget zone: &lt;zone name="content_before" /&gt; or &lt;zone name="file_uploader" model="..." /&gt;.</summary>
    [HtmlTargetElement("zone", Attributes = "name")]
    public class ZoneTagHelper : TagHelper
    {
        [HtmlAttributeNotBound]
        [ViewContext]
        public ViewContext ViewContext { get; set; }

        [HtmlAttributeName("name")]
        public string Name { get; set; }

        [HtmlAttributeName("model")]
        public object Model { get; set; }

        public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {
            output.TagName = null;
            var childContent = await output.GetChildContentAsync();
            var content = await WidgetZoneRenderer.RenderZoneAsync(ViewContext, Name, Model);
            output.Content.SetHtmlContent(content);
            if (!childContent.IsEmptyOrWhiteSpace)
                output.Content.AppendHtml(childContent);
        }
    }
}
