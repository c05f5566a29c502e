/*
 * Renders the add-to-cart panel as one button anchor in an ec-btn-panel wrapper, reusing
 * ButtonListPanelRenderer.BuildButtonAnchor for classes, inline styles and URL handling. The
 * target is the cart endpoint under the request's path base when a product is assigned, otherwise
 * "#"; ButtonJustify and ButtonAlign place the button in the cell.
 */
using QUALARA.EasyCreator.Services.Layout;
using Microsoft.AspNetCore.Http;
using Smartstore;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>
    /// Kaufformular: Button „In den Warenkorb“, Link auf /easycreator/addtocart.
    /// Ohne Artikel-Zuordnung: Button ohne Ziel (noch nicht veröffentlicht).
    /// </summary>
    public class AddToCartPanelRenderer : IPanelRenderer
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AddToCartPanelRenderer(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public IEnumerable<string> PanelTypes => new[] { "addtocart" };

        public Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
        {
            var c = node?.Content;
            // The first stored button supplies label, style and colors; if none is stored, a
            // primary default with the cart label is used.
            var button = (c?.Buttons?.FirstOrDefault()) ?? new ButtonItem { Label = "In den Warenkorb", Style = "primary" };

            if ((c?.ProductId ?? 0) <= 0)
                button.Href = "#"; // noch keinem Katalogartikel zugeordnet
            else
            {
                var pathBase = _httpContextAccessor.HttpContext?.Request?.PathBase.Value ?? string.Empty;
                var exclusive = c.CartExclusive ? "true" : "false";
                var forward = c.CartForward ? "true" : "false";
                // Example: path base /shop, product 42, exclusive set and forward unset gives
                // /shop/easycreator/addtocart?productId=42&exclusive=true&forward=false.
                button.Href = $"{pathBase}/easycreator/addtocart?productId={c.ProductId}&exclusive={exclusive}&forward={forward}";
            }
            // Cart links always open in the current tab, whatever the stored button says.
            button.NewTab = false;

            var label = PanelMarkup.Attr(string.IsNullOrWhiteSpace(button.Label) ? "In den Warenkorb" : button.Label);
            var anchor = ButtonListPanelRenderer.BuildButtonAnchor(button, label);

            // Ausrichtung innerhalb der Zellbreite (justify = Hauptachse, align = Querachse).
            var jus = (c?.ButtonJustify ?? string.Empty).Trim().ToLowerInvariant();
            // Unknown or empty values fall back to flex-start here and to center for align below;
            // e.g. " End " becomes flex-end.
            var justify = jus == "center" ? "center" : (jus == "end" ? "flex-end" : "flex-start");
            var alg = (c?.ButtonAlign ?? string.Empty).Trim().ToLowerInvariant();
            var align = alg == "start" ? "flex-start" : (alg == "end" ? "flex-end" : "center");
            return Task.FromResult($"<div class=\"ec-btn-panel\" style=\"justify-content:{justify};align-items:{align}\">{anchor}</div>");
        }
    }
}
