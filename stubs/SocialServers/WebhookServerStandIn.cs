// Stand-in for a webhook receiver (zapier / make / n8n / ifttt) that WebhookProvider posts to: takes the JSON
// on any path, checks the X-QUALARA-Signature header when it was started with a secret, records it and answers.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SocialServers.StandIn
{
    public sealed class WebhookServerStandIn : RecordingServer
    {
        private string _secret;
        private int _nextId;

        /// <summary>Starts the receiver; with a secret, posts whose signature header differs are refused (401).</summary>
        public static async Task<WebhookServerStandIn> StartAsync(string url = "http://127.0.0.1:0", string secret = null)
        {
            var server = new WebhookServerStandIn { _secret = secret };
            await server.StartCoreAsync(url);
            return server;
        }

        protected override void Map(WebApplication app)
        {
            app.MapPost("/{**path}", ReceiveAsync).DisableAntiforgery();
        }

        private async Task<IResult> ReceiveAsync(HttpRequest req)
        {
            var body = await new StreamReader(req.Body).ReadToEndAsync();
            var headers = req.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            Record(new ReceivedPost(req.Path, headers, new Dictionary<string, string>(), body));

            if (_secret != null && req.Headers["X-QUALARA-Signature"].ToString() != _secret)
                return Results.Json(new { status = "error", message = "Signature mismatch" }, statusCode: 401);

            try
            {
                using var _ = JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                return Results.Json(new { status = "error", message = "Body is not JSON" }, statusCode: 400);
            }

            var id = "wh-" + Interlocked.Increment(ref _nextId);
            return Results.Json(new { status = "success", id, url = $"{Url}/posts/{id}" });
        }
    }
}
