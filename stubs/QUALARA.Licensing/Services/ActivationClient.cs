// Replacement of the maker's licensing client (QUALARA.Licensing): asks the licence server for an activation and verifies its signature.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QUALARA.Licensing.Services
{
    public class ActivationClient
    {
        private readonly QualaraLicenseOptions _options;
        private readonly QualaraLicenseClient _client;

        public ActivationClient(QualaraLicenseOptions options)
        {
            _options = options;
            _client = new QualaraLicenseClient(options.ModuleName, options.ModuleVersion, options.LicenseServerUrl);
        }

        // The string the server signs (ECDSA P-256, SHA-256, signature Base64, IEEE P1363 or DER):
        // licenseKey|activationCode|moduleName|siteUrl|validFromUtc|validUntilUtc, the dates exactly as sent.
        public static string CanonicalString(string licenseKey, string activationCode, string moduleName, string siteUrl, string validFromUtc, string validUntilUtc)
            => string.Join("|", licenseKey, activationCode, moduleName, siteUrl, validFromUtc, validUntilUtc);

        public async Task<ActivationResponse> ActivateAsync(string licenseKey, string siteUrl, CancellationToken ct = default)
        {
            siteUrl ??= string.Empty;
            var resp = await _client.PostJsonAsync("/crslicense/activate", new
            {
                licenseKey,
                moduleName = _options.ModuleName,
                moduleVersion = _options.ModuleVersion,
                siteUrl
            }, ct);

            if (!resp.IsSuccess)
            {
                return ActivationResponse.Fail(resp.Error);
            }
            if (!resp.GetBool("success"))
            {
                return ActivationResponse.Fail(resp.GetString("message") ?? "The licence server refused the activation.");
            }

            var code = resp.GetString("activationCode");
            var fromRaw = resp.GetString("validFromUtc");
            var untilRaw = resp.GetString("validUntilUtc");
            var signature = resp.GetString("signature");

            if (string.IsNullOrEmpty(code) || !TryParseUtc(fromRaw, out var from) || !TryParseUtc(untilRaw, out var until) || until <= from)
            {
                return ActivationResponse.Fail("The licence server's answer is incomplete.");
            }
            if (string.IsNullOrWhiteSpace(_options.PublicKey))
            {
                return ActivationResponse.Fail("No licence public key is configured; the activation cannot be verified.");
            }

            var data = CanonicalString(licenseKey, code, _options.ModuleName, siteUrl, fromRaw, untilRaw);
            if (!VerifySignature(_options.PublicKey, data, signature))
            {
                return ActivationResponse.Fail("The activation's signature is not valid.");
            }

            return new ActivationResponse { Success = true, ActivationCode = code, ValidFromUtc = from, ValidUntilUtc = until };
        }

        public static bool VerifySignature(string publicKeyBase64, string data, string signatureBase64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrWhiteSpace(signatureBase64))
                {
                    return false;
                }
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64.Trim()), out _);
                if (ecdsa.KeySize != 256)
                {
                    return false;
                }
                var bytes = Encoding.UTF8.GetBytes(data);
                var sig = Convert.FromBase64String(signatureBase64.Trim());
                return ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                    || ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return false;
            }
        }

        private static bool TryParseUtc(string raw, out DateTime value)
            => DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
    }

    public class ActivationResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string ActivationCode { get; set; }
        public DateTime ValidFromUtc { get; set; }
        public DateTime ValidUntilUtc { get; set; }

        public static ActivationResponse Fail(string error) => new() { Success = false, Error = error };
    }
}
