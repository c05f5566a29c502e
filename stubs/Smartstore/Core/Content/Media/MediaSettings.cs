// Stand-in for the host platform (Smartstore): media settings.
using Smartstore.Core.Configuration;

namespace Smartstore.Core.Content.Media
{
    public class MediaSettings : ISettings
    {
        /// <summary>Thumbnail size (px) of product pictures in lists.</summary>
        public int ProductThumbPictureSize { get; set; } = 256;

        /// <summary>Product detail picture size (px).</summary>
        public int ProductDetailsPictureSize { get; set; } = 600;

        /// <summary>Brand thumbnail size (px).</summary>
        public int ManufacturerThumbPictureSize { get; set; } = 256;

        /// <summary>Largest accepted upload in KB (102400 = 100 MB).</summary>
        public long MaxUploadFileSize { get; set; } = 102400;
    }
}
