// Stand-in for the host platform (Smartstore): the small admin area of the stand-in (landing page, media picker page).
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Engine.Modularity;

namespace Smartstore.Web.Controllers
{
    public class AdminLink
    {
        public string Text { get; set; }
        public string Url { get; set; }
    }

    public class MediaPickerPageModel
    {
        [UIHint("Media")]
        [Modelling.AdditionalMetadata("typeFilter", "image")]
        [Display(Name = "Picture")]
        public int? FileId { get; set; }
    }

    public class AdminHomeController : AdminController
    {
        /// <summary>Landing page: links to the configure pages of the modules (their IConfigurable routes).</summary>
        [HttpGet("/admin")]
        public IActionResult Index()
        {
            var links = new List<AdminLink>();
            foreach (var assembly in StandInWeb.ModuleAssemblies)
            {
                var types = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IConfigurable).IsAssignableFrom(t));
                foreach (var type in types)
                {
                    var module = (IConfigurable)ActivatorUtilities.CreateInstance(HttpContext.RequestServices, type);
                    var route = module.GetConfigurationRoute();
                    if (route == null)
                        continue;
                    links.Add(new AdminLink
                    {
                        Text = assembly.GetName().Name,
                        Url = Url.Action(route.Action, route.Controller, route.RouteValues)
                    });
                }
            }
            links.Add(new AdminLink { Text = "Media picker (file uploader zone)", Url = Url.Action(nameof(MediaPicker)) });
            return View(links);
        }

        /// <summary>A form with a media field: its editor renders the "file_uploader" zone.</summary>
        [HttpGet("/admin/media/picker")]
        public IActionResult MediaPicker(int? fileId)
            => View(new MediaPickerPageModel { FileId = fileId });

        [HttpPost("/admin/media/picker")]
        [ValidateAntiForgeryToken]
        public IActionResult MediaPicker(MediaPickerPageModel model)
        {
            NotifySuccess($"Selected media file id: {model.FileId?.ToString() ?? "none"}");
            return RedirectToAction(nameof(MediaPicker), new { fileId = model.FileId });
        }
    }
}
