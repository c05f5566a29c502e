using Microsoft.AspNetCore.Mvc;
using QUALARA.EasyCreator.Services;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Localization;
using Smartstore.Domain;
using Smartstore.Events;
using Smartstore.Web.Modelling;
using Smartstore.Web.Rendering.Events;

namespace QUALARA.EasyCreator.Events
{
    /// <summary>
    /// The story tab of the product and category edit pages: adds the tab (ProductStoryTab /
    /// CategoryStoryTab) and, when the page is saved, writes the posted
    /// <c>CustomProperties[easycreatorstory]</c> into the generic attributes
    /// <c>QUALARA.EasyCreator.StoryId</c> / <c>QUALARA.EasyCreator.WidgetZone</c> (StoreId 0) that the
    /// tab and the storefront widget source read.
    /// </summary>
    public class EntityStoryEvents : IConsumer
    {
        private const string FieldPrefix = "CustomProperties[easycreatorstory].";
        private const string StoryIdKey = "QUALARA.EasyCreator.StoryId";
        private const string ZoneKey = "QUALARA.EasyCreator.WidgetZone";

        public Task HandleEventAsync(TabStripCreated message, IEasyCreatorFeatures features, IUrlHelper url, Localizer T)
        {
            if (!features.StoriesActive || message.Model is not EntityModelBase model)
            {
                return Task.CompletedTask;
            }

            string action = null;
            object routeValues = null;
            if (message.TabStripName == "product-edit")
            {
                action = "ProductStoryTab";
                routeValues = new { area = "Admin", productId = model.Id };
            }
            else if (message.TabStripName == "category-edit")
            {
                action = "CategoryStoryTab";
                routeValues = new { area = "Admin", categoryId = model.Id };
            }

            if (action != null)
            {
                message.Tabs.Add(new TabItem
                {
                    Name = "tab-easycreator-story",
                    Text = T("Plugins.QUALARA.EasyCreator.EntityStory.Story").Value,
                    Url = url.Action(action, "EasyStoryAdmin", routeValues)
                });
            }

            return Task.CompletedTask;
        }

        public async Task HandleEventAsync(ModelBoundEvent message, IEasyCreatorFeatures features)
        {
            // Only a form that carried the tab's fields changes the link; a story id of 0 (or none)
            // removes it.
            if (!features.StoriesActive
                || message.EntityModel is not (Product or Category)
                || message.EntityModel is not EntityWithAttributes entity
                || !message.Form.TryGetValue(FieldPrefix + "StoryId", out var rawStoryId))
            {
                return;
            }

            int.TryParse(rawStoryId.ToString(), out var storyId);
            var zone = message.Form[FieldPrefix + "WidgetZone"].ToString().Trim();

            var attributes = entity.GenericAttributes;
            attributes.StoreId = 0;
            attributes.Set(StoryIdKey, storyId > 0 ? storyId.ToString() : null);
            attributes.Set(ZoneKey, storyId > 0 ? zone.NullEmpty() : null);
            await attributes.SaveChangesAsync();
        }
    }
}
