/*
 * Publishes a social post through the upload-post API. PostAsync decrypts the account's JSON
 * credentials, chooses the platform, and sends a multipart form to the photo endpoint when an
 * image exists or to the text endpoint otherwise. Instagram posts always take the photo endpoint,
 * and one without an image is skipped. TryExtractPostRef, which WebhookProvider also uses, reads
 * the post id and URL from the JSON reply. Missing credentials, HTTP errors and exceptions become
 * failed results, not thrown errors.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using Smartstore;
using Smartstore.Core.Security;

namespace QUALARA.EasyCreator.Services.Social
{
    /// <summary>
    /// upload-post.com — Multi-Plattform (Facebook, Instagram, LinkedIn, Threads, Pinterest, X/Twitter …).
    /// POST https://api.upload-post.com/api/upload_photos (bzw. /upload_text) — multipart/form-data, Authorization: Apikey &lt;key&gt;.
    /// Konto-Felder: apiKey, user (Upload-Post-Profilname), platform (facebook/instagram/linkedin/…).
    /// </summary>
    public class UploadPostProvider : ISocialChannelProvider
    {
        /// <summary>
        /// Default API root. A non-empty SocialPostingUploadPostBaseUrl setting replaces it, and
        /// its trailing slash is trimmed before the endpoint path is appended.
        /// </summary>
        private const string BaseUrl = "https://api.upload-post.com/api";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IEncryptor _encryptor;
        private readonly EasyCreatorSettings _settings;

        public UploadPostProvider(IHttpClientFactory httpClientFactory, IEncryptor encryptor, EasyCreatorSettings settings)
        {
            _httpClientFactory = httpClientFactory;
            _encryptor = encryptor;
            _settings = settings;
        }

        public string Key => "uploadpost";

        public async Task<SocialPostResult> PostAsync(
            SocialPostRequest request,
            SocialChannelAccount account,
            CancellationToken ct = default)
        {
            // Absent or unreadable credentials come back as an empty dictionary, so they end as
            // the missing key/user failure below.
            var creds = ReadCredentials(account.CredentialsEncrypted);
            var apiKey = creds.TryGetValue("apiKey", out var k) ? k : null;
            var user = creds.TryGetValue("user", out var u) ? u : null;
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(user))
                return SocialPostResult.Fail("API-Key oder Profilname (user) fehlt in den Zugangsdaten.");

            // A stored platform wins over the request's channel; the result is lower-cased, so
            // "Instagram" still selects the photo endpoint.
            var platform = (creds.TryGetValue("platform", out var pf) && !string.IsNullOrWhiteSpace(pf) ? pf : request.Channel)
                .ToLowerInvariant();
            var photoEndpoint = platform == "instagram";

            // Instagram erzwingt im Backend ein Bild. Statt die ganze Seite abzulehnen, überspringen wir
            // Instagram nur, wenn es wirklich kein Bild gibt — andere Plattformen (Text) laufen weiter.
            if (photoEndpoint && string.IsNullOrWhiteSpace(request.ImageUrl))
                return SocialPostResult.Skip("Instagram erfordert ein Bild; Beitrag hat kein Titelbild.");

            // Each request carries the profile name, the single platform as platform[] and a title
            // taken from the message, else the post title, else empty.
            using var form = new MultipartFormDataContent
            {
                { new StringContent(user!), "user" },
                { new StringContent(platform), "platform[]" },
                { new StringContent(request.Message ?? request.Title ?? string.Empty), "title" }
            };

            string path;
            // Any image routes to /upload_photos, not only for instagram. photoEndpoint implies an
            // image here because the blank case already returned Skip.
            if (photoEndpoint || !string.IsNullOrWhiteSpace(request.ImageUrl))
            {
                // photos[] wird mit der Bild-URL als String befüllt.
                path = "/upload_photos";
                form.Add(new StringContent(request.ImageUrl!), "photos[]");
            }
            else
            {
                path = "/upload_text";
                // The link is only sent with text posts; photo posts drop request.Url.
                if (!string.IsNullOrWhiteSpace(request.Url))
                    form.Add(new StringContent(request.Url!), "link_url");
            }

            var client = _httpClientFactory.CreateClient("qualara-easycreator-social");
            using var msg = new HttpRequestMessage(HttpMethod.Post, (_settings.SocialPostingUploadPostBaseUrl.NullEmpty() ?? BaseUrl).TrimEnd('/') + path) { Content = form };
            msg.Headers.TryAddWithoutValidation("Authorization", "Apikey " + apiKey);

            try
            {
                using var resp = await client.SendAsync(msg, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                // On a non-success status the result carries the code and a body truncated to 400
                // characters.
                if (!resp.IsSuccessStatusCode)
                    return SocialPostResult.Fail($"HTTP {(int)resp.StatusCode}: {body.Truncate(400)}");

                var extracted = TryExtractPostRef(body);
                // A success with no recognisable id or URL still returns Ok, with null references.
                return SocialPostResult.Ok(extracted.PostId, extracted.PostUrl);
            }
            catch (Exception ex)
            {
                return SocialPostResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first URL and id found anywhere in the JSON; malformed or non-JSON bodies
        /// give (null, null) instead of throwing. Example:
        /// {"results":[{"post_id":17,"permalink":"p/17"}]} yields id "17" and URL "p/17".
        /// </summary>
        internal static (string? PostUrl, string? PostId) TryExtractPostRef(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                string? url = null;
                string? id = null;
                // Antwortstruktur tolerant nach typischen Schlüsseln durchsuchen.
                Walk(doc.RootElement, ref url, ref id);
                return (url, id);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Depth-first walk in document order. Keys match case-insensitively, each reference is
        /// filled once and never overwritten, and every value is recursed into, so nested objects
        /// and arrays are searched.
        /// </summary>
        private static void Walk(JsonElement el, ref string? url, ref string? id)
        {
            if (el.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in el.EnumerateObject())
                {
                    var key = p.Name.ToLowerInvariant();
                    if (url == null && (key == "url" || key == "post_url" || key == "permalink") && p.Value.ValueKind == JsonValueKind.String)
                        url = p.Value.GetString();
                    // Numeric ids keep their JSON text, e.g. 17 becomes "17".
                    if (id == null && (key == "id" || key == "post_id") && (p.Value.ValueKind == JsonValueKind.String || p.Value.ValueKind == JsonValueKind.Number))
                        id = p.Value.ToString();
                    Walk(p.Value, ref url, ref id);
                }
            }
            else if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                    Walk(item, ref url, ref id);
            }
        }

        /// <summary>
        /// Decrypts the credentials and parses them as a flat string-to-string JSON object. Empty
        /// input, a decryption failure or any other JSON shape yields an empty dictionary.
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
