/*
 * Splits an HTML body into ordered segments of plain markup and catalog panels. Each panel is a
 * placeholder div whose attribute holds Base64-encoded JSON. CatalogPanelConfig converts between
 * that token and its values. EasyBodyParser.Parse finds placeholders with a regex, keeps the text
 * between them as raw segments, and decodes each token into a config. HasCatalog is only a
 * substring test, so it can return true for markup that Parse does not match.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace QUALARA.EasyCreator.Services.Catalog
{
    /// <summary>
    /// A catalog panel's data, carried as an opaque Base64 token inside the
    /// placeholder marker &lt;div class="ec-catalog-ph" data-ec-cfg="Base64"&gt;.
    /// </summary>
    public class CatalogPanelConfig
    {
        public string Kind { get; set; }
        public int CategoryId { get; set; }
        public int ManufacturerId { get; set; }
        public int[] ManufacturerIds { get; set; }
        public string Picking { get; set; }
        public int[] ProductIds { get; set; }
        public int MaxItems { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public bool Slider { get; set; }
        public int Interval { get; set; }

        /// <summary>
        /// Writing uses camelCase keys and drops null members such as unset arrays, and reading
        /// uses the same options, so tokens are expected to carry camelCase keys.
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// The chain is config to JSON to UTF-8 bytes to standard Base64, which FromBase64 reverses
        /// step by step.
        /// </summary>
        public string ToBase64()
        {
            var json = JsonSerializer.Serialize(this, Opts);
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// This never throws: a null token, invalid Base64, invalid JSON or a JSON null all yield a
        /// default config with every number zero and Kind and the arrays null.
        /// </summary>
        public static CatalogPanelConfig FromBase64(string b64)
        {
            try
            {
                var json = Encoding.UTF8.GetString(System.Convert.FromBase64String(b64));
                return JsonSerializer.Deserialize<CatalogPanelConfig>(json, Opts) ?? new CatalogPanelConfig();
            }
            catch
            {
                return new CatalogPanelConfig();
            }
        }
    }

    /// <summary>A piece of an EasyBody document: raw markup or one catalog panel.</summary>
    public class EasyBodySegment
    {
        public bool IsCatalog { get; set; }
        public string Raw { get; set; }
        public CatalogPanelConfig Config { get; set; }
    }

    public static class EasyBodyParser
    {
        /// <summary>
        /// A match needs this exact attribute order and double quotes, and the div may hold only
        /// text with no tags; group 1 is the token.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            @"<div class=""ec-catalog-ph"" data-ec-cfg=""([^""]*)"">[^<]*</div>",
            RegexOptions.Compiled);

        public static bool HasCatalog(string html)
            => !string.IsNullOrEmpty(html) && html.Contains("ec-catalog-ph");

        public static List<EasyBodySegment> Parse(string html)
        {
            var list = new List<EasyBodySegment>();
            if (string.IsNullOrEmpty(html)) return list;
            // pos marks the end of the last consumed placeholder, so "A<div …>x</div>B" yields a
            // raw "A", one catalog segment, then a raw "B".
            int pos = 0;
            foreach (Match m in Placeholder.Matches(html))
            {
                // Empty raw segments are skipped when the HTML starts with a placeholder or two
                // placeholders are adjacent.
                if (m.Index > pos)
                    list.Add(new EasyBodySegment { IsCatalog = false, Raw = html.Substring(pos, m.Index - pos) });
                list.Add(new EasyBodySegment { IsCatalog = true, Config = CatalogPanelConfig.FromBase64(m.Groups[1].Value) });
                pos = m.Index + m.Length;
            }
            if (pos < html.Length)
                list.Add(new EasyBodySegment { IsCatalog = false, Raw = html.Substring(pos) });
            return list;
        }
    }
}
