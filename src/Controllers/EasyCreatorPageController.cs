using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Services;
using Smartstore.Core;
using Smartstore.Core.Localization;
using Smartstore.Web.Controllers;

namespace QUALARA.EasyCreator.Controllers
{
    /// <summary>
    /// Storefront page of a Page or Blog story, reached by its SEO slug through
    /// EasyCreatorPageSlugRouter (conventionally routed: the slug route's values name this action).
    /// </summary>
    public class EasyCreatorPageController : PublicController
    {
        private readonly SmartDbContext _db;
        private readonly IEasyStoryRenderer _renderer;
        private readonly IWorkContext _workContext;
        private readonly IEasyCreatorFeatures _features;

        public EasyCreatorPageController(SmartDbContext db, IEasyStoryRenderer renderer, IWorkContext workContext, IEasyCreatorFeatures features)
        {
            _db = db;
            _renderer = renderer;
            _workContext = workContext;
            _features = features;
        }

        public async Task<IActionResult> PageDetails(int storyId)
        {
            var now = DateTime.UtcNow;
            var story = await _db.QualaraEasyCreatorStories().FindByIdAsync(storyId);

            // Only published Page and Blog stories inside their publish window have a page; a blog
            // entry also needs the blog feature.
            if (story == null
                || (story.StoryType != StoryType.Page && story.StoryType != StoryType.Blog)
                || !(story.StoryType == StoryType.Blog ? _features.BlogActive : _features.StoriesActive)
                || !story.IsPublished
                || (story.PublishFromUtc != null && story.PublishFromUtc > now)
                || (story.PublishUntilUtc != null && story.PublishUntilUtc < now))
            {
                return NotFound();
            }

            await StoryViewCounter.TryCountAsync(story, _workContext);

            var language = _workContext.WorkingLanguage;
            var (html, css) = await _renderer.BuildHtmlAsync(story.Id, language.Id);
            ViewBag.StoryHtml = html;
            ViewBag.StoryCss = css;
            ViewBag.LangCode = language.UniqueSeoCode;
            ViewBag.Title = story.GetLocalized(x => x.MetaTitle).Value.NullEmpty()
                ?? story.GetLocalized(x => x.Title).Value.NullEmpty()
                ?? story.GetDisplayName();

            return View(story);
        }
    }
}
