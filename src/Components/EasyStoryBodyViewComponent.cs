/*
 * Renders the default view with the given HTML, parsed by EasyBodyParser, as its model.
 */
using QUALARA.EasyCreator.Services.Catalog;
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.Components;

namespace QUALARA.EasyCreator.Components
{
    public class EasyStoryBodyViewComponent : SmartViewComponent
    {
        public IViewComponentResult Invoke(string html)
            => View(EasyBodyParser.Parse(html));
    }
}
