/*
 * Carries a composed post from the composer to a channel, and the outcome back; the three result
 * factories mark success, a skip, or a failure.
 */
namespace QUALARA.EasyCreator.Services.Social;

/// <summary>
/// Outbound message envelope. The composer turns a story + channel into one of
/// these.
/// </summary>
public class SocialPostRequest
{
    public int StoryId { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public string Url { get; set; }
    public string ImageUrl { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null when no tags are set.
    /// </summary>
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string Channel { get; set; }
}

public class SocialPostResult
{
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public string ExternalId { get; set; }
    public string ExternalUrl { get; set; }
    public string Error { get; set; }

    public static SocialPostResult Ok(string id = null, string url = null) =>
        new() { Success = true, ExternalId = id, ExternalUrl = url };
    /// <summary>
    /// A skip leaves Success false and puts its reason in Error, so check Skipped before reading
    /// Error as a failure.
    /// </summary>
    public static SocialPostResult Skip(string reason) =>
        new() { Skipped = true, Error = reason };
    public static SocialPostResult Fail(string error) =>
        new() { Success = false, Error = error };
}
