/*
 * Four statuses with explicit numbers 0 to 3, from Pending to Skipped.
 */
namespace QUALARA.EasyCreator.Domain
{
    public enum SocialPostStatus
    {
        Pending = 0,
        Posted = 1,
        Failed = 2,
        Skipped = 3
    }
}
