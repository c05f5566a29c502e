/*
 * Decides whether the blog feature is unlocked for this shop by reading a signed token from the
 * module's module.json, checking its ECDSA signature against the embedded public key, and then
 * checking the payload's feature name, validity window and domain. IsUnlocked runs Evaluate once
 * and caches the outcome in the instance. Evaluate chains ReadUnlockToken, Verify and Strip, and
 * any null, mismatch or exception along the way counts as locked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Smartstore.Engine;

namespace QUALARA.EasyCreator.Services.Licensing
{
    public class BlogFeatureGate : IBlogFeatureGate
    {
        /// <summary>
        /// Base64 of a DER SubjectPublicKeyInfo, imported afresh in Verify for each signature
        /// check.
        /// </summary>
        private const string PublicKeyBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGLRS56+R6cSm6JoGHH4qsSkTiltFRSdbDLwoCiq/bJF68kNbBnBLEyP8EALeXF8sE334+6RnWsd30PP2fx/+Bg==";

        /// <summary>
        /// Catalog name used to locate the module folder that holds module.json.
        /// </summary>
        private const string ModuleSystemName = "QUALARA.EasyCreator";

        private readonly IApplicationContext _appContext;

        /// <summary>
        /// Supplies the current shop's host or URL; if the delegate itself is null, an empty string
        /// is compared instead.
        /// </summary>
        private readonly Func<string> _shopDomainProvider;

        /// <summary>
        /// Null until first evaluated, then holds the true or false result for the lifetime of this
        /// instance, so later edits to module.json are not seen by it.
        /// </summary>
        private bool? _cached;

        public BlogFeatureGate(IApplicationContext appContext, Func<string> shopDomainProvider)
        {
            _appContext = appContext;
            _shopDomainProvider = shopDomainProvider;
        }

        public bool IsUnlocked()
        {
            if (!_cached.HasValue)
            {
                _cached = Evaluate();
            }

            return _cached.Value;
        }

        private bool Evaluate()
        {
            try
            {
                var token = ReadUnlockToken();
                var payload = Verify(token);
                if (payload == null)
                {
                    return false;
                }

                if (!string.Equals(payload.Feature, "blog", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var now = DateTime.UtcNow;
                // A missing or unparseable ValidFrom or ValidUntil imposes no limit; only a date
                // that parses and lies on the wrong side of now closes the gate.
                if (DateTime.TryParse(payload.ValidFrom, null, DateTimeStyles.RoundtripKind, out var from) && from > now)
                {
                    return false;
                }

                if (DateTime.TryParse(payload.ValidUntil, null, DateTimeStyles.RoundtripKind, out var until) && until < now)
                {
                    return false;
                }

                var licensed = (payload.Domain ?? string.Empty).Trim();
                // A wildcard domain unlocks any shop without consulting the domain provider.
                if (licensed == "*")
                {
                    return true;
                }

                var shop = _shopDomainProvider?.Invoke() ?? string.Empty;
                // Both sides pass through Strip, so scheme, case, a www prefix, port and path do
                // not affect the match.
                return string.Equals(Strip(shop), Strip(licensed), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private string ReadUnlockToken()
        {
            var module = _appContext.ModuleCatalog.GetModuleByName(ModuleSystemName);
            if (module?.PhysicalPath == null)
            {
                return null;
            }

            var path = Path.Combine(module.PhysicalPath, "module.json");
            if (!File.Exists(path))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only a string-valued BlogUnlock property counts; absent, null or non-string values
            // give null, which Verify rejects, and malformed JSON throws into Evaluate's catch.
            return doc.RootElement.TryGetProperty("BlogUnlock", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static Payload Verify(string token)
        {
            // Expected form is base64url payload, a dot, then base64url signature; Split with a
            // count of 2 leaves any further dots in the signature part, where decoding then fails.
            if (string.IsNullOrWhiteSpace(token) || !token.Contains('.'))
            {
                return null;
            }

            var parts = token.Split('.', 2);
            byte[] payloadBytes;
            byte[] signature;
            try
            {
                payloadBytes = Base64UrlDecode(parts[0]);
                signature = Base64UrlDecode(parts[1]);
            }
            catch
            {
                return null;
            }

            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
                // The signature covers the raw payload bytes hashed with SHA-256, and this
                // VerifyData overload expects the fixed-length r-and-s concatenated form.
                if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                {
                    return null;
                }

                // Deserialized only after the signature has passed; the JSON keys are the short
                // names declared on Payload.
                return JsonSerializer.Deserialize<Payload>(payloadBytes);
            }
            catch
            {
                return null;
            }
        }

        private static string Strip(string d)
        {
            if (string.IsNullOrEmpty(d))
            {
                return string.Empty;
            }

            d = d.Trim().ToLowerInvariant();
            if (d.StartsWith("https://"))
            {
                d = d.Substring(8);
            }
            else if (d.StartsWith("http://"))
            {
                d = d.Substring(7);
            }

            var slash = d.IndexOf('/');
            if (slash >= 0)
            {
                d = d.Substring(0, slash);
            }

            var colon = d.IndexOf(':');
            if (colon >= 0)
            {
                d = d.Substring(0, colon);
            }

            if (d.StartsWith("www."))
            {
                d = d.Substring(4);
            }

            return d;
        }

        private static byte[] Base64UrlDecode(string s)
        {
            var x = s.Replace('-', '+').Replace('_', '/');
            // Restores padding: a 22-character input gets (4 - 2) % 4 = 2 '=' signs, and a
            // 24-character input gets (4 - 0) % 4 = 0.
            x += new string('=', (4 - x.Length % 4) % 4);
            return Convert.FromBase64String(x);
        }

        /// <summary>
        /// Signed token body; any field missing from the JSON stays null.
        /// </summary>
        private class Payload
        {
            [JsonPropertyName("feat")]
            public string Feature { get; set; }

            [JsonPropertyName("d")]
            public string Domain { get; set; }

            [JsonPropertyName("f")]
            public string ValidFrom { get; set; }

            [JsonPropertyName("u")]
            public string ValidUntil { get; set; }
        }
    }
}
