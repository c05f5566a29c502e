/*
 * Declares one method, Bump, which takes a story id and a string key.
 */
namespace QUALARA.EasyCreator.Services
{
    public interface IStoryImpressionCounter
    {
        void Bump(int storyId, string key);
    }
}
