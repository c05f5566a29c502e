/*
 * Renders its default view with no model and no input parameters.
 */
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.Components;

namespace QUALARA.EasyCreator.Components
{
    public class EasyNewsletterViewComponent : SmartViewComponent
    {
        public IViewComponentResult Invoke() => View();
    }
}
