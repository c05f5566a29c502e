/*
 * Declares three asynchronous contracts: a composer builds a request from a story and account, a
 * provider posts such a request with an account, and a service runs one pass returning an integer.
 */
using QUALARA.EasyCreator.Domain;

namespace QUALARA.EasyCreator.Services.Social;

public interface ISocialChannelProvider
{
    string Key { get; }
    Task<SocialPostResult> PostAsync(SocialPostRequest request, SocialChannelAccount account, CancellationToken ct = default);
}

public interface ISocialPostComposer
{
    Task<SocialPostRequest> BuildAsync(EasyStory story, SocialChannelAccount account, CancellationToken ct = default);
}

public interface ISocialPostingService
{
    Task<int> RunAsync(CancellationToken ct = default);
}
