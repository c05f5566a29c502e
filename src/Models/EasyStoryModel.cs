/*
 * Defines two form models for the plugin: one for editing a story, with localized labels and
 * mostly unvalidated values, and one for attaching a story to another entity at a widget zone.
 */
using System;
using System.Collections.Generic;
using QUALARA.EasyCreator.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Smartstore.Web.Modelling;
using System.ComponentModel.DataAnnotations;

namespace QUALARA.EasyCreator.Models
{
    /// <summary>
    /// Members starting with "*" take this prefix, so "*Title" resolves to
    /// "Plugins.QUALARA.EasyCreator.Story.Title".
    /// </summary>
    [LocalizedDisplay("Plugins.QUALARA.EasyCreator.Story.")]
    public class EasyStoryModel : EntityModelBase
    {
        /// <summary>
        /// SystemName is the only member with a validation attribute, so model validation reports
        /// an error only when it is missing.
        /// </summary>
        [Required]
        [LocalizedDisplay("*SystemName")]
        public string SystemName { get; set; }

        [LocalizedDisplay("*SeName")]
        public string SeName { get; set; }

        [LocalizedDisplay("*Title")]
        public string Title { get; set; }

        /// <summary>
        /// The UIHint picks an editor template named "WidgetZone", and the array type lets one
        /// story be bound to several zones at once.
        /// </summary>
        [UIHint("WidgetZone")]
        [LocalizedDisplay("*WidgetZones")]
        public string[] WidgetZones { get; set; }

        [LocalizedDisplay("*Targets")]
        public string Targets { get; set; }

        /// <summary>
        /// A newly constructed model starts out published, so it stays published unless the posted
        /// form explicitly sends false.
        /// </summary>
        [LocalizedDisplay("*IsPublished")]
        public bool IsPublished { get; set; } = true;

        [LocalizedDisplay("*StoryType")]
        public StoryType StoryType { get; set; }

        [LocalizedDisplay("*Tags")]
        public string Tags { get; set; }

        [LocalizedDisplay("*Excerpt")]
        public string Excerpt { get; set; }

        [LocalizedDisplay("*BlogPublishedOnUtc")]
        public DateTime? BlogPublishedOnUtc { get; set; }

        [LocalizedDisplay("*Priority")]
        public int Priority { get; set; }

        /// <summary>
        /// Both bounds are nullable, and nothing here checks that PublishFromUtc comes before
        /// PublishUntilUtc.
        /// </summary>
        [LocalizedDisplay("*PublishFromUtc")]
        public DateTime? PublishFromUtc { get; set; }

        [LocalizedDisplay("*PublishUntilUtc")]
        public DateTime? PublishUntilUtc { get; set; }

        [LocalizedDisplay("*LimitedToStores")]
        public bool LimitedToStores { get; set; }

        [LocalizedDisplay("*SubjectToAcl")]
        public bool SubjectToAcl { get; set; }

        [LocalizedDisplay("*TemplateKey")]
        public string TemplateKey { get; set; }
        [LocalizedDisplay("*HtmlId")]
        public string HtmlId { get; set; }
        [LocalizedDisplay("*BodyCssClass")]
        public string BodyCssClass { get; set; }
        [LocalizedDisplay("*IncludeInSitemap")]
        public bool IncludeInSitemap { get; set; }
        [LocalizedDisplay("*RenderAsWidget")]
        public bool RenderAsWidget { get; set; }
        [LocalizedDisplay("*MetaTitle")]
        public string MetaTitle { get; set; }
        [LocalizedDisplay("*MetaDescription")]
        public string MetaDescription { get; set; }
        [LocalizedDisplay("*MetaKeywords")]
        public string MetaKeywords { get; set; }
    }

    /// <summary>
    /// The CustomModelPart attribute marks this model as an extra part of another model rather than
    /// a standalone form.
    /// </summary>
    [CustomModelPart]
    [LocalizedDisplay("Plugins.QUALARA.EasyCreator.EntityStory.")]
    public class EntityStoryModel : EntityModelBase
    {
        [LocalizedDisplay("*Story")]
        public int StoryId { get; set; }

        /// <summary>
        /// Without a bound value the zone falls back to "breadcrumb_after".
        /// </summary>
        [LocalizedDisplay("*WidgetZone")]
        public string WidgetZone { get; set; } = "breadcrumb_after";

        /// <summary>
        /// CurrentStoryText and AvailableZones carry no LocalizedDisplay, and AvailableZones starts
        /// as an empty list, so a view can enumerate it without a null check.
        /// </summary>
        public string CurrentStoryText { get; set; }
        public List<SelectListItem> AvailableZones { get; set; } = new List<SelectListItem>();
    }
}
