/*
 * Renders its default view with no model and derives from ViewComponent, not SmartViewComponent.
 */
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.Components;

namespace QUALARA.EasyCreator.Components
{
    public class SummernoteMediaViewComponent : ViewComponent
    {
        public IViewComponentResult Invoke() => View();
    }
}
