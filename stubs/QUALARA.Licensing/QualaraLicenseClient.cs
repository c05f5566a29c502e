// Replacement of the maker's licensing client (QUALARA.Licensing): thin HTTP wrapper that posts JSON to the licence server.
using System.Net.Http.Json;
using System.Text.Json;

namespace QUALARA.Licensing
{
    public class QualaraLicenseClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public QualaraLicenseClient(string moduleName, string moduleVersion, string licenseServerUrl)
        {
            ModuleName = moduleName;
            ModuleVersion = moduleVersion;
            LicenseServerUrl = licenseServerUrl;
        }

        public string ModuleName { get; }
        public string ModuleVersion { get; }
        public string LicenseServerUrl { get; }

        // Posts the payload as JSON to {LicenseServerUrl}{path} and reads the JSON answer (if any).
        public async Task<LicenseServerResponse> PostJsonAsync(string path, object payload, CancellationToken ct = default)
        {
            var baseUrl = (LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
            if (baseUrl.Length == 0)
            {
                return new LicenseServerResponse { Error = "No licence server URL is configured." };
            }

            var url = baseUrl + path;
            try
            {
                using var resp = await Http.PostAsJsonAsync(url, payload, ct);
                var text = await resp.Content.ReadAsStringAsync(ct);
                var result = new LicenseServerResponse { StatusCode = (int)resp.StatusCode };
                try
                {
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        using var doc = JsonDocument.Parse(text);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            result.Body = doc.RootElement.Clone();
                        }
                    }
                }
                catch (JsonException)
                {
                }

                if (!resp.IsSuccessStatusCode)
                {
                    result.Error = result.GetString("message") ?? $"HTTP {(int)resp.StatusCode} from {url}";
                }
                else if (result.Body == null)
                {
                    result.Error = $"No JSON answer from {url}";
                }
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
            {
                return new LicenseServerResponse { Error = $"Licence server {url} not reachable: {ex.Message}" };
            }
        }
    }

    public class LicenseServerResponse
    {
        // 0 when no request was made or no answer came.
        public int StatusCode { get; set; }
        public JsonElement? Body { get; set; }
        public string Error { get; set; }

        public bool IsSuccess => Error == null && StatusCode >= 200 && StatusCode < 300;

        public string GetString(string name)
            => TryGet(name, out var el) ? (el.ValueKind == JsonValueKind.String ? el.GetString() : el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : el.GetRawText()) : null;

        public bool GetBool(string name)
            => TryGet(name, out var el) && (el.ValueKind == JsonValueKind.True
                || (el.ValueKind == JsonValueKind.String && string.Equals(el.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

        private bool TryGet(string name, out JsonElement value)
        {
            value = default;
            if (Body is not JsonElement body)
            {
                return false;
            }
            foreach (var p in body.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
