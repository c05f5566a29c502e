// Stand-in for the host platform (Smartstore): MVC action result extension methods.
using Microsoft.AspNetCore.Mvc;

namespace Smartstore
{
    public static class ActionResultExtensions
    {
        /// <summary>True when the result renders HTML through a view (full view, partial view or HTML content).</summary>
        public static bool IsHtmlViewResult(this IActionResult result)
        {
            return result switch
            {
                ViewResult => true,
                PartialViewResult => true,
                ContentResult c => c.ContentType != null && c.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
    }
}
