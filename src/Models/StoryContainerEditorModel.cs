/*
 * Edit model for a story that arranges other stories, listed by id in RowStoryIds, with a default
 * Gap of 16 and an empty list at first.
 */
using System.ComponentModel.DataAnnotations;
using Smartstore.Web.Modelling;

namespace QUALARA.EasyCreator.Models
{
    public class StoryContainerEditorModel : ModelBase
    {
        public int StoryId { get; set; }
        public string Title { get; set; }
        public double Gap { get; set; } = 16;

        public List<int> RowStoryIds { get; set; } = new();
    }
}
