/*
 * Converts layout documents to and from JSON and builds a first layout from a story's cached HTML.
 * Parse never throws: blank input, malformed JSON or a missing root all give an empty document,
 * and a parsed root is forced to container kind. CloneNode uses the same options to make a copy by
 * serializing and then deserializing, which NodeTree.CloneWithNewIds uses for deep copies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QUALARA.EasyCreator.Domain;

namespace QUALARA.EasyCreator.Services.Layout
{
    // JSON-Ein-/Ausgabe des Layouts (camelCase, null-Werte werden nicht geschrieben).
    public static class LayoutJsonIo
    {
        /// <summary>
        /// Case-insensitive names, skipped comments and trailing commas let hand-edited JSON load.
        /// Null values are left out when writing, so an unset TabletStyle has no key and reads back
        /// as null.
        /// </summary>
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// A null document is written as a new empty layout, never as JSON null.
        /// </summary>
        public static string Serialize(LayoutDocument doc) => JsonSerializer.Serialize(doc ?? LayoutDocument.NewEmpty(), Opts);

        // Tiefe Kopie per Json-Roundtrip
        public static LayoutNode CloneNode(LayoutNode node)
        {
            if (node == null) return null;
            return JsonSerializer.Deserialize<LayoutNode>(JsonSerializer.Serialize(node, Opts), Opts);
        }

        // Fehlende oder ungueltige Daten ergeben ein leeres Layout.
        public static LayoutDocument Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return LayoutDocument.NewEmpty();
            try
            {
                var doc = JsonSerializer.Deserialize<LayoutDocument>(json, Opts);
                if (doc?.Root == null) return LayoutDocument.NewEmpty();
                // IsContainer depends on Kind, so this keeps the root a container even when the
                // JSON says otherwise.
                doc.Root.Kind = "container";   // Wurzel ist immer Container
                return doc;
            }
            catch
            {
                return LayoutDocument.NewEmpty();
            }
        }
    }

    // Konvertierung bestehender Storys in das neue Layer-Layout: der HTML-Cache wird zu einem HTML-Panel.
    public static class LegacyLayoutImporter
    {
        public static LayoutDocument Import(EasyStory story)
        {
            var doc = LayoutDocument.NewEmpty();
            // A null story or a blank HtmlCache gives an empty root with no children.
            var html = story?.HtmlCache;
            if (!string.IsNullOrWhiteSpace(html))
            {
                var panel = LayoutNode.NewPanel(NodeTree.NewId(), "html");
                panel.Content.Html = html;
                doc.Root.Children.Add(panel);
            }
            return doc;
        }
    }
}
