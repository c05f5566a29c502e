/*
 * Renders the default view for the given FileUploaderModel, or empty content when the model is
 * null, so nothing appears.
 */
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.TagHelpers.Shared;

namespace QUALARA.EasyCreator.Components
{
    public class BrowseButtonViewComponent : ViewComponent
    {
        public IViewComponentResult Invoke(FileUploaderModel model)
        {
            if (model == null)
            {
                return Content(string.Empty);
            }

            return View(model);
        }
    }
}
