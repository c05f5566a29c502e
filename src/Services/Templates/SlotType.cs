/*
 * Lists the kinds of content a template slot can hold.
 */
namespace QUALARA.EasyCreator.Services.Templates;

public enum SlotType
{
    Text,
    Html,
    Image,
    Video,
    Map,
}
