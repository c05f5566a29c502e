// Replacement of the maker's licensing client (QUALARA.Licensing): runs one heartbeat in the background at application start.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace QUALARA.Licensing.Services
{
    public class LicenseHeartbeatStartup : IHostedService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private Task _run;

        public LicenseHeartbeatStartup(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // In the background so start-up is not held up by the licence server.
            _run = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var service = scope.ServiceProvider.GetService<IQualaraLicenseService>();
                    if (service != null)
                    {
                        await service.TriggerHeartbeatAsync();
                    }
                }
                catch
                {
                }
            }, CancellationToken.None);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_run != null)
            {
                // Wait a moment for a running heartbeat, never longer than the host allows.
                await Task.WhenAny(_run, Task.Delay(TimeSpan.FromSeconds(2), cancellationToken));
            }
        }
    }
}
