using System;
using System.Collections.Generic;

namespace QUALARA.EasyCreator.Services.Panels
{
	/// <summary>
	/// Panel-type dispatch for the panel renderers.
	/// </summary>
	/// <remarks>
	/// Built from every registered <see cref="IPanelRenderer"/>, keyed by each renderer's
	/// <see cref="IPanelRenderer.PanelTypes"/> case-insensitively.
	/// </remarks>
	public class PanelRendererRegistry
	{
		private readonly Dictionary<string, IPanelRenderer> _map;

		public PanelRendererRegistry(IEnumerable<IPanelRenderer> renderers)
		{
			// Keys ignore case, and blank type names are skipped.
			_map = new Dictionary<string, IPanelRenderer>(StringComparer.OrdinalIgnoreCase);
			foreach (var renderer in renderers)
			{
				foreach (var type in renderer.PanelTypes)
				{
					if (!string.IsNullOrWhiteSpace(type))
					{
						// When two renderers claim the same type, the one enumerated last wins
						// silently.
						_map[type] = renderer;
					}
				}
			}
		}

		/// <summary>The renderer for <paramref name="type"/>, or null when unhandled.</summary>
		public IPanelRenderer Get(string type)
		{
			// Blank or unknown types return null instead of throwing, so callers must handle a
			// missing renderer.
			return !string.IsNullOrWhiteSpace(type) && _map.TryGetValue(type, out var renderer)
				? renderer
				: null;
		}

		/// <summary>True when <paramref name="type"/> has a registered renderer.</summary>
		public bool Has(string type)
		{
			return !string.IsNullOrWhiteSpace(type) && _map.ContainsKey(type);
		}
	}
}
