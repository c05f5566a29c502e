using QUALARA.EasyCreator.Services.Layout;

namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>Renders the inner content of one panel.</summary>
public interface IPanelRenderer
{
    /// <summary>
    /// Panel type names this renderer handles; one renderer may serve several types.
    /// </summary>
    IEnumerable<string> PanelTypes { get; }

    /// <summary>
    /// Returns only the panel's inner markup, not its surrounding layout.
    /// </summary>
    Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default);
}
