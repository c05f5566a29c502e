using QUALARA.EasyCreator.Services.Layout;
using Smartstore;
using Smartstore.Core.Content.Media;

namespace QUALARA.EasyCreator.Services.Panels
{
    /// <summary>
    /// Link auf eine bestehende Medien-Datei (<c>NodeContent.FileId → MediaFile.Id</c>) mit Download-Attribut.
    /// Labeltext = <c>Html</c>, ersatzweise <c>Label</c> oder der Dateiname.
    /// </summary>
    public class FileDownloadPanelRenderer : IPanelRenderer
    {
        private readonly IMediaService _mediaService;

        public FileDownloadPanelRenderer(IMediaService mediaService)
        {
            _mediaService = mediaService;
        }

        public IEnumerable<string> PanelTypes => new[] { "filedownload" };

        public async Task<string> RenderAsync(LayoutNode node, PanelRenderContext ctx, CancellationToken ct = default)
        {
            var content = node?.Content;
            // A null, zero or negative FileId renders nothing.
            if (content?.FileId == null || content.FileId <= 0)
                return string.Empty; // Prop ohne Datei → nicht rendern

            var file = await _mediaService.GetFileByIdAsync(content.FileId.Value);
            // A missing file gives a null URL, so the panel is dropped rather than pointing to a
            // dead link.
            var url = file?.GetUrl(0, string.Empty);
            if (string.IsNullOrEmpty(url))
                return string.Empty; // gelöschte MediaFile-Referenz

            // Html/Label können zur Laufzeit null oder leer sein → NullEmpty-Fallback.
            var label = PanelMarkup.Attr(content.Html.NullEmpty() ?? content.Label.NullEmpty() ?? file.Name ?? "Download");
            return $"<a class=\"ec-file-download btn btn-secondary\" href=\"{PanelMarkup.Attr(url)}\" download>" +
                   $"<i class=\"far fa-file-arrow-down\"></i> {label}</a>";
        }
    }
}
