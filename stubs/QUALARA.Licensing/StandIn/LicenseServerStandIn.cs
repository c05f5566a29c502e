// Stand-in for the licence server: refuses every request.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace QUALARA.Licensing.StandIn
{
    public static class LicenseServerStandIn
    {
        // Starts Kestrel on the given URL (e.g. http://127.0.0.1:5090). It records nothing and grants nothing.
        public static async Task<WebApplication> StartAsync(string url)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            app.MapPost("/crslicense/activate", () => Refuse("Licence server stand-in: activation refused."));
            app.MapPost("/crslicense/heartbeat", () => Refuse("Licence server stand-in: heartbeat refused."));
            app.MapGet("/crslicense/publickey", () => Refuse("Licence server stand-in: no public key is handed out."));
            app.MapFallback(() => Refuse("Licence server stand-in: request refused."));

            await app.StartAsync();
            return app;
        }

        private static IResult Refuse(string message)
            => Results.Json(new { success = false, message }, statusCode: StatusCodes.Status403Forbidden);
    }
}
