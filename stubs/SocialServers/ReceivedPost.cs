// Stand-in for the social servers (upload-post API, webhook receiver): one request as a stand-in server received it,
// and the small Kestrel host both servers run on.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace SocialServers.StandIn
{
    public sealed record ReceivedPost(
        string Path,
        IReadOnlyDictionary<string, string> Headers,
        IReadOnlyDictionary<string, string> Form,
        string Body);

    /// <summary>A server on 127.0.0.1 that records what it receives.</summary>
    public abstract class RecordingServer : IAsyncDisposable
    {
        private readonly List<ReceivedPost> _received = new();
        private WebApplication _app;

        /// <summary>The root URL the server listens on, e.g. http://127.0.0.1:41234.</summary>
        public string Url { get; private set; }

        /// <summary>What the server received, in order.</summary>
        public IReadOnlyList<ReceivedPost> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        protected void Record(ReceivedPost post)
        {
            lock (_received) _received.Add(post);
        }

        protected abstract void Map(WebApplication app);

        /// <summary>Starts Kestrel on the URL (port 0 = a free port).</summary>
        protected async Task StartCoreAsync(string url)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            _app = builder.Build();
            // GET /received lists what was received, so a run by hand can be checked.
            _app.MapGet("/received", () => Received);
            Map(_app);
            await _app.StartAsync();
            Url = _app.Urls.First().TrimEnd('/');
        }

        public async ValueTask DisposeAsync()
        {
            if (_app != null)
            {
                await _app.StopAsync();
                await _app.DisposeAsync();
            }
        }
    }
}
