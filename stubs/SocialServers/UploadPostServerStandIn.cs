// Stand-in for the upload-post.com API server (https://api.upload-post.com/api): takes the multipart posts of
// UploadPostProvider on /api/upload_photos and /api/upload_text, records them and answers as the API does.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SocialServers.StandIn
{
    public sealed class UploadPostServerStandIn : RecordingServer
    {
        private int _nextId;

        /// <summary>The API base URL for the module's setting SocialPostingUploadPostBaseUrl.</summary>
        public string BaseUrl => Url + "/api";

        public static async Task<UploadPostServerStandIn> StartAsync(string url = "http://127.0.0.1:0")
        {
            var server = new UploadPostServerStandIn();
            await server.StartCoreAsync(url);
            return server;
        }

        protected override void Map(WebApplication app)
        {
            app.MapPost("/api/upload_photos", (HttpRequest req) => UploadAsync(req, photos: true)).DisableAntiforgery();
            app.MapPost("/api/upload_text", (HttpRequest req) => UploadAsync(req, photos: false)).DisableAntiforgery();
        }

        private async Task<IResult> UploadAsync(HttpRequest req, bool photos)
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            var fields = form?.ToDictionary(f => f.Key, f => f.Value.ToString()) ?? new Dictionary<string, string>();
            var headers = req.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            Record(new ReceivedPost(req.Path, headers, fields, null));

            // The API wants "Authorization: Apikey <key>", a profile (user), at least one platform and a title;
            // the photo endpoint wants photos[].
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Apikey ", StringComparison.Ordinal) || auth.Length <= "Apikey ".Length)
                return Results.Json(new { success = false, message = "Invalid or missing API key" }, statusCode: 401);

            fields.TryGetValue("platform[]", out var platform);
            var missing = new[] { "user", "platform[]", "title" }.Concat(photos ? new[] { "photos[]" } : Array.Empty<string>())
                .FirstOrDefault(f => !fields.TryGetValue(f, out var v) || string.IsNullOrWhiteSpace(v));
            if (missing != null)
                return Results.Json(new { success = false, message = $"Missing field {missing}" }, statusCode: 400);

            var id = "up-" + Interlocked.Increment(ref _nextId);
            return Results.Json(new
            {
                success = true,
                results = new Dictionary<string, object>
                {
                    [platform] = new { success = true, post_id = id, url = $"{Url}/posts/{platform}/{id}" }
                }
            });
        }
    }
}
