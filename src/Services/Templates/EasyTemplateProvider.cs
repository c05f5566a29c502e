/*
 * Defines ready-made layout templates with their named slots and serves them from resources
 * embedded in the module assembly. EasyTemplateProvider scans the resources on first access and
 * keeps the list for the process lifetime. Each layout JSON resource becomes one template, filled
 * in from an optional JSON manifest and optional HTML and CSS resources sharing its key. GetAll
 * returns the list sorted by name; Get finds one template by key, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Smartstore;

namespace QUALARA.EasyCreator.Services.Templates
{
	/// <summary>A complete, ready-made layout.</summary>
	public class EasyTemplate
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Thumbnail { get; set; }
		public IList<EasySlot> Slots { get; set; } = new List<EasySlot>();
		public string Html { get; set; }
		public string Css { get; set; }
		public string LayoutJson { get; set; }
	}

	/// <summary>Describes one replaceable block inside a template.</summary>
	public class EasySlot
	{
		public string Name { get; set; }
		public SlotType Type { get; set; }
		public string Label { get; set; }
		public string Placeholder { get; set; }
	}

	// Loads layout templates embedded in the assembly.
	public class EasyTemplateProvider : IEasyTemplateProvider
	{
		// Loaded once, thread-safe.
		private static readonly Lazy<IReadOnlyList<EasyTemplate>> _templates = new(LoadAll, true);
		/// <summary>
		/// Manifests may contain comments, trailing commas and any property-name casing.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOpts = new()
		{
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true
		};

		public IReadOnlyList<EasyTemplate> GetAll()
			=> _templates.Value;

		public EasyTemplate Get(string key)
		{
			// A blank key returns null; if two keys differ only by case, the first in name order
			// wins.
			if (string.IsNullOrWhiteSpace(key))
				return null;
			return _templates.Value.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
		}

		// Embedded resources "QUALARA.EasyCreator.Templates.<key>.layout.json", each with an optional
		// "<key>.json" manifest. Key = resource name without prefix and ".layout.json".
		private static IReadOnlyList<EasyTemplate> LoadAll()
		{
			var asm = typeof(EasyTemplateProvider).Assembly;
			var names = asm.GetManifestResourceNames();
			var list = new List<EasyTemplate>();

			// The prefix must match exactly, while the ".layout.json" suffix ignores case.
			foreach (var rn in names
				.Where(n => n.StartsWith("QUALARA.EasyCreator.Templates.", StringComparison.Ordinal)
					&& n.EndsWith(".layout.json", StringComparison.OrdinalIgnoreCase)))
			{
				// For "QUALARA.EasyCreator.Templates.hero.layout.json" the key is "hero", and its
				// manifest would be "QUALARA.EasyCreator.Templates.hero.json".
				var key = rn.Substring("QUALARA.EasyCreator.Templates.".Length,
					rn.Length - "QUALARA.EasyCreator.Templates.".Length - ".layout.json".Length);
				var layout = ReadResource(asm, rn);
				// Empty or whitespace-only layouts produce no template.
				if (string.IsNullOrWhiteSpace(layout))
					continue;

				EasyTemplate manifest = null;
				var manifestRn = "QUALARA.EasyCreator.Templates." + key + ".json";
				// The manifest lookup is case-sensitive; a malformed manifest is silently ignored
				// and the template falls back to defaults.
				if (names.Contains(manifestRn))
				{
					try { manifest = JsonSerializer.Deserialize<ManifestDto>(ReadResource(asm, manifestRn), JsonOpts)?.ToTemplate(); }
					catch { manifest = null; }
				}
				manifest ??= new EasyTemplate();
				manifest.Key = key;
				// The name falls back to the key when the manifest gives none.
				manifest.Name = manifest.Name.NullEmpty() ?? key;
				manifest.LayoutJson = layout;
				// A slot template's markup and styles: "<key>.html" / "<key>.css" beside the layout (optional).
				manifest.Html = ReadResource(asm, "QUALARA.EasyCreator.Templates." + key + ".html");
				manifest.Css = ReadResource(asm, "QUALARA.EasyCreator.Templates." + key + ".css");
				list.Add(manifest);
			}

			// Sorted by current-culture name, ignoring case, for display.
			return list.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
		}

		private static string ReadResource(Assembly asm, string name)
		{
			using var stream = asm.GetManifestResourceStream(name);
			if (stream == null)
				return null;
			// StreamReader reads UTF-8 by default and honours a byte-order mark.
			using var reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}

		private sealed class ManifestDto
		{
			public string Name { get; set; }
			public string Description { get; set; }
			public string Thumbnail { get; set; }
			public List<SlotDto> Slots { get; set; }

			public EasyTemplate ToTemplate() => new()
			{
				Name = Name,
				Description = Description,
				Thumbnail = Thumbnail,
				Slots = (Slots ?? new List<SlotDto>())
					.Select(s => s.ToSlot())
					.Where(s => s != null)
					.ToList()
			};
		}

		private sealed class SlotDto
		{
			public string Name { get; set; }
			public string Type { get; set; }
			public string Label { get; set; }
			public string Placeholder { get; set; }

			public EasySlot ToSlot()
			{
				// Nameless slots return null and are dropped by ToTemplate.
				if (string.IsNullOrWhiteSpace(Name))
					return null;
				// An unknown or missing type leaves the default SlotType value; the label falls
				// back to the untrimmed name.
				Enum.TryParse<SlotType>(Type, true, out var t);
				return new EasySlot { Name = Name.Trim(), Type = t, Label = Label.NullEmpty() ?? Name, Placeholder = Placeholder };
			}
		}
	}
}
