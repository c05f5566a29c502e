/*
 * Delivers a social post to a generic webhook. The decrypted credentials supply the target url and
 * an optional secret. The request fields are serialized to JSON and POSTed there, with the secret,
 * if present, in a signature header. Successful replies are read like upload-post replies, and
 * failures come back as failed results.
 */
using System.Text;
using System.Text.Json;
using QUALARA.EasyCreator.Domain;
using Smartstore;
using Smartstore.Core.Security;

namespace QUALARA.EasyCreator.Services.Social
{
    /// <summary>
    /// Generischer Webhook-Provider (zapier / make / n8n / ifttt): POSTet JSON an credentials.url.
    /// Ist credentials.secret gesetzt, wird es im Header „X-QUALARA-Signature“ mitgesendet.
    /// </summary>
    public class WebhookProvider : ISocialChannelProvider
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IEncryptor _encryptor;

        public WebhookProvider(IHttpClientFactory httpClientFactory, IEncryptor encryptor)
        {
            _httpClientFactory = httpClientFactory;
            _encryptor = encryptor;
        }

        public string Key => "webhook";

        public async Task<SocialPostResult> PostAsync(
            SocialPostRequest request,
            SocialChannelAccount account,
            CancellationToken ct = default)
        {
            // Credentials that cannot be decrypted or parsed read as empty, so they end here as
            // the missing-URL failure.
            var creds = ReadCredentials(account.CredentialsEncrypted);
            if (!creds.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
                return SocialPostResult.Fail("Webhook-URL fehlt in den Zugangsdaten.");

            // No serializer options are passed, so property names stay exactly as declared and
            // null fields are written as JSON null.
            var body = JsonSerializer.Serialize(new
            {
                channel = request.Channel,
                storyId = request.StoryId,
                title = request.Title,
                message = request.Message,
                url = request.Url,
                imageUrl = request.ImageUrl,
                tags = request.Tags
            });

            var client = _httpClientFactory.CreateClient("qualara-easycreator-social");
            using var msg = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };

            // Geheimnis im Header X-QUALARA-Signature an den Empfänger übergeben
            if (creds.TryGetValue("secret", out var secret) && !string.IsNullOrWhiteSpace(secret))
                msg.Headers.TryAddWithoutValidation("X-QUALARA-Signature", secret);

            try
            {
                // Network errors, timeouts and cancellation through ct are caught below and become
                // failed results carrying the exception message.
                using var resp = await client.SendAsync(msg, ct);
                var respBody = await resp.Content.ReadAsStringAsync(ct);
                // A JSON answer may carry the post's id and URL, read as for upload-post; any other
                // body still counts as success.
                if (resp.IsSuccessStatusCode)
                {
                    var (postUrl, postId) = UploadPostProvider.TryExtractPostRef(respBody);
                    return SocialPostResult.Ok(postId, postUrl);
                }

                // On a non-success status the result carries the code and a truncated body, as in
                // the upload-post provider.
                return SocialPostResult.Fail($"HTTP {(int)resp.StatusCode}: {respBody.Truncate(400)}");
            }
            catch (Exception ex)
            {
                return SocialPostResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Same parsing as in UploadPostProvider: a decrypted JSON object of strings, or an empty
        /// dictionary on empty input or any failure.
        /// </summary>
        private Dictionary<string, string> ReadCredentials(string? encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return new Dictionary<string, string>();
            try
            {
                var json = _encryptor.DecryptText(encrypted);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }
    }
}
