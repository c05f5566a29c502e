/*
 * Five story kinds with explicit numbers 0 to 4, from Widget to Container.
 */
namespace QUALARA.EasyCreator.Domain
{
    public enum StoryType
    {
        Widget = 0,
        Blog = 1,
        Slider = 2,
        Page = 3,
        Container = 4
    }
}
