// Replacement of the maker's licensing client (QUALARA.Licensing): the heartbeat ping to the licence server.
namespace QUALARA.Licensing.Services
{
    public enum HeartbeatOutcome { Ok, Kill, Refused, Error }

    public class HeartbeatResult
    {
        public HeartbeatOutcome Outcome { get; set; }
        public string Message { get; set; }
    }

    public class LicenseHeartbeat
    {
        private readonly QualaraLicenseOptions _options;
        private readonly QualaraLicenseClient _client;

        public LicenseHeartbeat(QualaraLicenseOptions options)
        {
            _options = options;
            _client = new QualaraLicenseClient(options.ModuleName, options.ModuleVersion, options.LicenseServerUrl);
        }

        // Server answers {status:"ok"} | {status:"kill", reason} | anything else (refused).
        public async Task<HeartbeatResult> SendAsync(string licenseKey, string activationCode, string siteUrl, CancellationToken ct = default)
        {
            var resp = await _client.PostJsonAsync("/crslicense/heartbeat", new
            {
                licenseKey,
                activationCode,
                moduleName = _options.ModuleName,
                moduleVersion = _options.ModuleVersion,
                siteUrl = siteUrl ?? string.Empty
            }, ct);

            var status = resp.GetString("status");
            if (string.Equals(status, "kill", StringComparison.OrdinalIgnoreCase) || resp.GetBool("kill"))
            {
                return new HeartbeatResult { Outcome = HeartbeatOutcome.Kill, Message = resp.GetString("reason") ?? resp.GetString("message") ?? "remote kill" };
            }
            if (resp.StatusCode == 0)
            {
                return new HeartbeatResult { Outcome = HeartbeatOutcome.Error, Message = resp.Error };
            }
            if (resp.IsSuccess && (string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase) || resp.GetBool("success")))
            {
                return new HeartbeatResult { Outcome = HeartbeatOutcome.Ok };
            }
            return new HeartbeatResult { Outcome = HeartbeatOutcome.Refused, Message = resp.Error ?? resp.GetString("message") ?? "The licence server refused the heartbeat." };
        }
    }
}
