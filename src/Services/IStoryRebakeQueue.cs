namespace QUALARA.EasyCreator.Services
{
    /// <summary>
    /// Work queue for Story re-baking.
    /// </summary>
    public interface IStoryRebakeQueue
    {
        /// <summary>Enqueue a re-bake for a panel.</summary>
        void EnqueuePanel(int panelId);
        /// <summary>Enqueue a re-bake of a whole Story.</summary>
        void EnqueueStory(int storyId);
    }
}
