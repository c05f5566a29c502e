/*
 * Increments a story's view counters in its generic attributes: a total under "Views" and one per
 * working-language SEO code. Admin customers are not counted, and any exception is swallowed so
 * counting never fails the caller.
 */
using QUALARA.EasyCreator.Domain;
using Smartstore;
using Smartstore.Core;

namespace QUALARA.EasyCreator.Services;

public static class StoryViewCounter
{
    public static async Task TryCountAsync(EasyStory story, IWorkContext workContext)
    {
        if (story == null)
            return;

        try
        {
            if (workContext.CurrentCustomer?.IsAdmin() == true)
                return;

            var seo = workContext.WorkingLanguage?.UniqueSeoCode?.ToLowerInvariant();

            story.GenericAttributes.Set("Views", story.GenericAttributes.Get<int>("Views") + 1);

            // With SEO code "de" and 4 stored, "Views.de" becomes 5; without a language code only
            // the total grows.
            if (!string.IsNullOrEmpty(seo))
                story.GenericAttributes.Set($"Views.{seo}", story.GenericAttributes.Get<int>($"Views.{seo}") + 1);

            await story.GenericAttributes.SaveChangesAsync();
        }
        catch
        {
        }
    }
}
