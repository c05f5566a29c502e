// Stand-in for the host platform (Smartstore): image loading and re-encoding (IImageFactory) with SkiaSharp.
using SkiaSharp;

namespace Smartstore.Imaging
{
    public interface IImageFormat
    {
        string Name { get; }
        string DefaultExtension { get; }
        string DefaultMimeType { get; }
        IEnumerable<string> FileExtensions { get; }
    }

    public interface IImage : IDisposable
    {
        int Width { get; }
        int Height { get; }

        /// <summary>The format SaveAsync encodes to (initially the source format, PNG when it cannot be encoded).</summary>
        IImageFormat Format { get; set; }

        Task SaveAsync(Stream stream);
    }

    public interface IProcessableImage : IImage
    {
        /// <summary>Scales the image down so that neither side exceeds maxSize.</summary>
        IProcessableImage Resize(int maxSize);
    }

    public interface IImageFactory
    {
        /// <summary>An encodable format for the extension (jpg/jpeg, png, webp), else null.</summary>
        IImageFormat FindFormatByExtension(string extension);

        Task<IProcessableImage> LoadAsync(Stream stream);
    }

    public sealed class SkiaImageFormat : IImageFormat
    {
        public static readonly SkiaImageFormat Jpeg = new("jpeg", "image/jpeg", SKEncodedImageFormat.Jpeg, 90, "jpg", "jpeg", "jfif");
        public static readonly SkiaImageFormat Png = new("png", "image/png", SKEncodedImageFormat.Png, 100, "png");
        public static readonly SkiaImageFormat Webp = new("webp", "image/webp", SKEncodedImageFormat.Webp, 85, "webp");

        public static readonly IReadOnlyList<SkiaImageFormat> All = new[] { Jpeg, Png, Webp };

        private SkiaImageFormat(string name, string mime, SKEncodedImageFormat encoded, int quality, params string[] extensions)
        {
            Name = name;
            DefaultMimeType = mime;
            EncodedFormat = encoded;
            Quality = quality;
            FileExtensions = extensions;
        }

        public string Name { get; }
        public string DefaultExtension => FileExtensions.First();
        public string DefaultMimeType { get; }
        public IEnumerable<string> FileExtensions { get; }
        public SKEncodedImageFormat EncodedFormat { get; }
        public int Quality { get; set; }

        public static SkiaImageFormat FromEncoded(SKEncodedImageFormat format)
            => All.FirstOrDefault(x => x.EncodedFormat == format);

        public override string ToString() => Name;
    }

    public sealed class SkiaImage : IProcessableImage
    {
        private SKBitmap _bitmap;

        public SkiaImage(SKBitmap bitmap, IImageFormat format)
        {
            _bitmap = bitmap;
            Format = format;
        }

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;
        public IImageFormat Format { get; set; }

        public IProcessableImage Resize(int maxSize)
        {
            if (maxSize <= 0 || (_bitmap.Width <= maxSize && _bitmap.Height <= maxSize))
                return this;

            var scale = Math.Min((double)maxSize / _bitmap.Width, (double)maxSize / _bitmap.Height);
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(_bitmap.Width * scale)), Math.Max(1, (int)Math.Round(_bitmap.Height * scale)));
            var resized = _bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                ?? throw new InvalidOperationException("The image could not be resized.");
            _bitmap.Dispose();
            _bitmap = resized;
            return this;
        }

        public async Task SaveAsync(Stream stream)
        {
            var format = Format as SkiaImageFormat ?? SkiaImageFormat.Png;
            using var image = SKImage.FromBitmap(_bitmap);
            using var data = image.Encode(format.EncodedFormat, format.Quality)
                ?? throw new InvalidOperationException($"The image could not be encoded as {format.Name}.");
            await stream.WriteAsync(data.AsSpan().ToArray());
        }

        public void Dispose()
        {
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }

    public class SkiaImageFactory : IImageFactory
    {
        /// <summary>
        /// Extensions such as gif or bmp give null in this stub, unlike the ImageSharp-based image
        /// factory of Smartstore, which also knows those formats.
        /// </summary>
        public IImageFormat FindFormatByExtension(string extension)
        {
            extension = (extension ?? string.Empty).TrimStart('.');
            return SkiaImageFormat.All.FirstOrDefault(f => f.FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
        }

        public async Task<IProcessableImage> LoadAsync(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            ms.Position = 0;

            using var codec = SKCodec.Create(ms) ?? throw new InvalidOperationException("The stream does not hold a readable image.");
            var bitmap = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("The image could not be decoded.");
            return new SkiaImage(bitmap, (IImageFormat)SkiaImageFormat.FromEncoded(codec.EncodedFormat) ?? SkiaImageFormat.Png);
        }
    }
}
