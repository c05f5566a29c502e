/*
 * Carries the values used to fill a template's named slots for one story. Each SlotInputModel
 * describes one slot by name, SlotType, label and placeholder. It holds a SlotViewportValue for
 * desktop, one for tablet and one for phone, and each of these can take text, HTML, an image file
 * id and a Baseline string.
 */
using System.ComponentModel.DataAnnotations;
using QUALARA.EasyCreator.Services.Templates;
using Smartstore.Web.Modelling;

namespace QUALARA.EasyCreator.Models
{
    public class SlotEditorModel : ModelBase
    {
        public int StoryId { get; set; }
        public string TemplateKey { get; set; }
        public string TemplateName { get; set; }
        public string Title { get; set; }
        public List<SlotInputModel> Slots { get; set; } = new();
    }

    public class SlotInputModel : ModelBase
    {
        public string Name { get; set; }
        public SlotType Type { get; set; }
        public string Label { get; set; }
        public string Placeholder { get; set; }

        /// <summary>
        /// Each viewport starts with its own empty value object, so binding Tablet.Text on a new
        /// slot needs no prior allocation.
        /// </summary>
        public SlotViewportValue Desktop { get; set; } = new();
        public SlotViewportValue Tablet { get; set; } = new();
        public SlotViewportValue Phone { get; set; } = new();
    }

    public class SlotViewportValue : ModelBase
    {
        public string Text { get; set; }
        public string Html { get; set; }

        /// <summary>
        /// The Media editor is limited to images and gets transientUpload passed through metadata;
        /// only the file id is stored.
        /// </summary>
        [UIHint("Media"), AdditionalMetadata("transientUpload", true)]
        [AdditionalMetadata("typeFilter", "image")]
        public int? ImageFileId { get; set; }

        public string Baseline { get; set; }
    }
}
