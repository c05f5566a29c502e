using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// Renders ONE panel type from its canonical <see cref="LayoutNode"/> to an HTML fragment.
/// </summary>
public interface IPanelRenderer
{
    /// <summary>
    /// Panel <see cref="LayoutNode.Type"/> values handled by this renderer, compared
    /// case-insensitively by <see cref="PanelRendererRegistry"/>. Several types may map
    /// to one renderer (e.g. "video"/"youtube" both go through <see cref="VideoPanelRenderer"/>).
    /// </summary>
    IEnumerable<string> PanelTypes { get; }

    /// <summary>
    /// Render the node's HTML fragment.
    /// </summary>
    Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default);
}

/// <summary>Per-request render context shared across every panel renderer of one page.</summary>
public class PanelRenderContext
{
    /// <summary>
    /// Current storefront language id, used to resolve a renderer's localized strings.
    /// </summary>
    public int LanguageId { get; set; }
}
