// Stand-in for the host platform (Smartstore): the per-request widget registry (IWidgetProvider) and the list of known zones.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Smartstore.Core.Widgets
{
    public interface IWidgetProvider
    {
        void RegisterWidget(string zone, Widget widget);
        void RegisterHtml(string zone, IHtmlContent html, int order = 0);
        void RegisterViewComponent<TComponent>(string zone, object arguments = null, int order = 0) where TComponent : ViewComponent;
        bool HasWidgets(string zone);
        IEnumerable<Widget> GetWidgets(string zone);

        /// <summary>Every zone the stand-in's pages render, grouped: { "WidgetZonesAreas": [ { "name", "zones": [..] } ] }.</summary>
        Task<JObject> GetAllKnownWidgetZonesAsync();
    }

    /// <summary>Scoped: registrations live for one request (filters register, the layouts render).</summary>
    public class WidgetProvider : IWidgetProvider
    {
        private readonly Dictionary<string, List<Widget>> _zones = new(StringComparer.OrdinalIgnoreCase);

        public void RegisterWidget(string zone, Widget widget)
        {
            ArgumentException.ThrowIfNullOrEmpty(zone);
            ArgumentNullException.ThrowIfNull(widget);

            if (!_zones.TryGetValue(zone, out var list))
                _zones[zone] = list = new List<Widget>();

            // The same keyed widget registered twice in one request (e.g. by a filter running twice) is kept once.
            if (widget.Key != null && list.Any(x => x.Key == widget.Key))
                return;

            list.Add(widget);
        }

        public void RegisterHtml(string zone, IHtmlContent html, int order = 0)
            => RegisterWidget(zone, new HtmlWidget(html) { Order = order });

        public void RegisterViewComponent<TComponent>(string zone, object arguments = null, int order = 0) where TComponent : ViewComponent
            => RegisterWidget(zone, new ComponentWidget(typeof(TComponent), arguments) { Order = order, Key = typeof(TComponent).FullName });

        public bool HasWidgets(string zone)
            => zone != null && _zones.TryGetValue(zone, out var list) && list.Count > 0;

        public IEnumerable<Widget> GetWidgets(string zone)
            => zone != null && _zones.TryGetValue(zone, out var list) ? list.ToArray() : Enumerable.Empty<Widget>();

        public Task<JObject> GetAllKnownWidgetZonesAsync()
        {
            var areas = new JArray();
            foreach (var (name, zones) in KnownWidgetZones.GetGroups())
            {
                areas.Add(new JObject
                {
                    ["name"] = name,
                    ["zones"] = new JArray(zones)
                });
            }
            return Task.FromResult(new JObject { ["WidgetZonesAreas"] = areas });
        }
    }

    /// <summary>
    /// The zones the stand-in's own views render (keep in step with Views/**), plus any other zone seen rendering at run time.
    /// </summary>
    public static class KnownWidgetZones
    {
        private static readonly (string Group, string[] Zones)[] _groups =
        {
            ("Layout", new[] { "header_menu_special", "content_before", "content_after", "footer", "scripts" }),
            ("Home page", new[] { "home_page_top", "home_page_bottom" }),
            ("Product details", new[] { "productdetails_top", "breadcrumb_after", "productdetails_bottom" }),
            ("Category page", new[] { "categorypage_top", "categorypage_bottom" }),
            ("Admin", new[] { "admin_content_before", "admin_content_after", "file_uploader" }),
        };

        private static readonly ConcurrentDictionary<string, bool> _seen = new(StringComparer.OrdinalIgnoreCase);

        public static void MarkRendered(string zone)
        {
            if (!string.IsNullOrEmpty(zone))
                _seen.TryAdd(zone, true);
        }

        public static IEnumerable<(string Group, string[] Zones)> GetGroups()
        {
            var listed = new HashSet<string>(_groups.SelectMany(g => g.Zones), StringComparer.OrdinalIgnoreCase);
            foreach (var g in _groups)
                yield return g;

            var other = _seen.Keys.Where(z => !listed.Contains(z)).OrderBy(z => z).ToArray();
            if (other.Length > 0)
                yield return ("Other", other);
        }
    }
}
