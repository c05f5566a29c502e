/*
 * Declares InlineIcons, which takes an HTML string and returns a string.
 */
namespace QUALARA.EasyCreator.Services.Icons
{
    public interface IBootstrapIconInliner
    {
        string InlineIcons(string html);
    }
}
