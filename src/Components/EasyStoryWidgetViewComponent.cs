using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Web.Components;

namespace QUALARA.EasyCreator.Components
{
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
    /// <summary>
    /// View model for one rendered story widget.
    /// </summary>
    public class EasyStoryWidgetModel
    {
        public EasyStory Story { get; set; }
        public string Html { get; set; }
        public string Css { get; set; }
        public string LangCode { get; set; }

        /// <summary>
        /// True when the current visitor has admin-backend access via the
        /// Smartstore permission system.
        /// </summary>
        public bool IsAdmin { get; set; }
    }
#pragma warning restore CS1591

    /// <summary>
    /// Renders one EasyStory as a widget.
    ///
    /// Looks up the story by id, resolves the HTML/CSS for the current
    /// working language via <see cref="IEasyStoryRenderer"/>, and hands the
    /// composed model to the Razor view.
    ///
    /// Renders empty when the stories feature toggle
    /// (<see cref="IEasyCreatorFeatures.StoriesActive"/>) is off or the story
    /// does not exist.
    /// </summary>
    public class EasyStoryWidgetViewComponent : SmartViewComponent
    {
        private readonly SmartDbContext _db;
        private readonly IEasyStoryRenderer _renderer;
        private readonly IPermissionService _permissionService;
        private readonly IEasyCreatorFeatures _features;

        public EasyStoryWidgetViewComponent(
            SmartDbContext db,
            IEasyStoryRenderer renderer,
            IPermissionService permissionService,
            IEasyCreatorFeatures features)
        {
            _db = db;
            _renderer = renderer;
            _permissionService = permissionService;
            _features = features;
        }

        /// <summary>
        /// The feature toggle is checked first so a disabled feature costs no database query.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(int storyId)
        {
            if (!_features.StoriesActive)
            {
                return Content(string.Empty);
            }

            var story = await _db.QualaraEasyCreatorStories()
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == storyId);
            if (story == null)
            {
                return Content(string.Empty);
            }

            // HTML and CSS are resolved for the working language; the story entity is loaded
            // separately so a missing story renders empty.
            var (html, css) = await _renderer.BuildHtmlAsync(storyId, Services.WorkContext.WorkingLanguage.Id);
            var model = new EasyStoryWidgetModel
            {
                Story = story,
            };
            model.Html = html;
            model.Css = css;
            model.LangCode = Services.WorkContext.WorkingLanguage.UniqueSeoCode;
            // Lets the view show admin-only controls to backend users.
            model.IsAdmin = await _permissionService.AuthorizeAsync(Permissions.System.AccessBackend);
            return View(model);
        }
    }
}
