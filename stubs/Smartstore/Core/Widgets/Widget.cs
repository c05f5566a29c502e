// Stand-in for the host platform (Smartstore): widget sources, zones and the widget kinds (HTML, view component).
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace Smartstore.Core.Widgets
{
    /// <summary>Supplies widgets for a zone; every registered source is asked for every zone a page renders.</summary>
    public interface IWidgetSource
    {
        int Order { get; }
        Task<IEnumerable<Widget>> GetWidgetsAsync(IWidgetZone zone, bool isPublicArea, object model = null);
    }

    public interface IWidgetZone
    {
        string Name { get; }
    }

    public class WidgetZone : IWidgetZone
    {
        public WidgetZone(string name, object model = null)
        {
            Name = name;
            Model = model;
        }

        public string Name { get; }
        public object Model { get; }
        public override string ToString() => Name;
    }

    public abstract class Widget
    {
        public int Order { get; set; }
        public string Key { get; set; }

        /// <summary>Renders the widget into the page whose context is <paramref name="viewContext"/>.</summary>
        public abstract Task<IHtmlContent> InvokeAsync(ViewContext viewContext, object zoneModel);
    }

    public class HtmlWidget : Widget
    {
        public HtmlWidget(IHtmlContent content)
        {
            Content = content;
        }

        public IHtmlContent Content { get; }

        public override Task<IHtmlContent> InvokeAsync(ViewContext viewContext, object zoneModel)
            => Task.FromResult(Content ?? HtmlString.Empty);
    }

    public class ComponentWidget : Widget
    {
        public ComponentWidget(Type componentType, object arguments)
        {
            ComponentType = componentType ?? throw new ArgumentNullException(nameof(componentType));
            Arguments = arguments;
        }

        public Type ComponentType { get; }
        public object Arguments { get; }

        public override async Task<IHtmlContent> InvokeAsync(ViewContext viewContext, object zoneModel)
        {
            var helper = viewContext.HttpContext.RequestServices.GetRequiredService<IViewComponentHelper>();
            ((IViewContextAware)helper).Contextualize(viewContext);
            return await helper.InvokeAsync(ComponentType, Arguments ?? GetModelArguments(zoneModel));
        }

        /// <summary>
        /// Without own arguments, the zone's model goes to the component's Invoke/InvokeAsync parameter that accepts it
        /// (e.g. a FileUploaderModel handed on by a file uploader zone).
        /// </summary>
        private object GetModelArguments(object zoneModel)
        {
            if (zoneModel == null)
                return null;

            var method = ComponentType.GetMethods()
                .FirstOrDefault(m => m.Name is "Invoke" or "InvokeAsync" && !m.IsStatic);
            var parameter = method?.GetParameters().FirstOrDefault(p => p.ParameterType.IsInstanceOfType(zoneModel));
            return parameter == null ? null : new Dictionary<string, object> { [parameter.Name] = zoneModel };
        }
    }
}
