/*
 * Shrinks a chosen product picture into an encoded image of at most 49152 bytes. Reduce rejects
 * files whose header reports too many pixels, decodes the rest into packed premultiplied BGRA
 * rows, trims them with PictureTrim.Bounds, then scales to each edge limit in turn. Pictures that
 * may carry transparency are tried as PNG, others as JPEG at falling qualities. The first encoding
 * under the byte limit wins; if none fits, or anything but running out of memory fails, the result
 * is null.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TalroVia.Application.Catalog;
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;

namespace TalroVia.Presentation.Catalog;

public static class ProductPicture
{
    public const int MaximumEdge = 512;
    /// <summary>
    /// JPEG files get the larger of the two pixel caps, which are checked from the header before
    /// any decoding.
    /// </summary>
    public const long MaximumPixels = 50_000_000;
    public const long MaximumJpegPixels = 200_000_000;
    public const string MediaType = "image/png";
    private const int DecodeEdge = 1024;
    private const long MaximumEncodedLength = 49152;
    /// <summary>
    /// Tried largest first, so the biggest edge that still encodes small enough is the one kept.
    /// </summary>
    private static readonly int[] Edges = [512, 384, 256, 192, 128];
    private static readonly int[] Qualities = [85, 70, 55];

    public static ReducedPicture? Reduce(ReadOnlyMemory<byte> chosen)
    {
        if (chosen.IsEmpty) return null;
        try
        {
            var file = chosen.ToArray();
            if (IsOverPixelCap(file)) return null;
            var translucent = MayBeTransparent(file);
            var decoded = Decode(file);
            if (decoded is null) return null;
            var bounds = PictureTrim.Bounds(decoded.Pixels, decoded.Width, decoded.Height, decoded.Stride);
            foreach (var maximumEdge in Edges)
            {
                var (width, height) = PictureTrim.Fit(bounds.Width, bounds.Height, maximumEdge);
                // Each size is scaled afresh from the trimmed decoded pixels, not from the
                // previous attempt.
                using var bitmap = ToBitmap(PictureTrim.Scale(decoded.Pixels, decoded.Stride, bounds, width, height), width, height);
                if (translucent)
                {
                    var png = Encode(bitmap, new PngBitmapEncoderOptions());
                    if (png is not null) return new ReducedPicture(png, width, height, MediaType);
                }
                else foreach (var quality in Qualities)
                    {
                        var jpeg = Encode(bitmap, new JpegBitmapEncoderOptions { Quality = quality });
                        if (jpeg is not null) return new ReducedPicture(jpeg, width, height, "image/jpeg");
                    }
            }
            return null;
        }
        catch (Exception defect) when (defect is not OutOfMemoryException) { return null; }
    }

    public static bool IsOverPixelCap(ReadOnlySpan<byte> file)
    {
        if (!ImageHeader.TryReadSize(file, out var width, out var height)) return false;
        var jpeg = file.Length > 1 && file[0] == 0xFF && file[1] == 0xD8;
        return (long)width * height > (jpeg ? MaximumJpegPixels : MaximumPixels);
    }

    public static bool MayBeTransparent(ReadOnlySpan<byte> file)
    {
        // The PNG colour type sits at byte 25, after the signature, the IHDR length and type,
        // width, height and bit depth; types 4 and 6 carry an alpha channel.
        if (ProductImageIdentity.MediaTypeOf(file) != MediaType || file.Length < 26) return false;
        var colourType = file[25];
        if (colourType is 4 or 6) return true;
        ReadOnlySpan<byte> marker = "tRNS"u8, data = "IDAT"u8;
        var dataChunk = file.IndexOf(data);
        // Otherwise a tRNS chunk counts only if it comes before the first IDAT; with no IDAT
        // found, the whole file is searched.
        var header = dataChunk > 0 ? file[..dataChunk] : file;
        return header.IndexOf(marker) >= 0;
    }

    private static byte[]? Encode(Bitmap bitmap, BitmapEncoderOptions options)
    {
        using var output = new MemoryStream();
        bitmap.Save(output, options);
        return output.Length <= MaximumEncodedLength ? output.ToArray() : null;
    }

    private static DecodedPixels? Decode(byte[] file)
    {
        using var source = new MemoryStream(file, writable: false);
        // A longer side over 1024 is decoded straight down to 1024 on that side, by width for
        // landscape or square and by height for portrait; other pictures, including ones whose
        // size can't be read, decode at full size.
        using var original = ImageHeader.TryReadSize(file, out var width, out var height) && Math.Max(width, height) > DecodeEdge
            ? width >= height
                ? Bitmap.DecodeToWidth(source, DecodeEdge, BitmapInterpolationMode.HighQuality)
                : Bitmap.DecodeToHeight(source, DecodeEdge, BitmapInterpolationMode.HighQuality)
            : new Bitmap(source);
        var size = original.PixelSize;
        if (size.Width < 1 || size.Height < 1) return null;
        // Copying through this bitmap yields Bgra8888 premultiplied pixels, whatever format the
        // decoder produced.
        using var copy = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var framebuffer = copy.Lock();
        original.CopyPixels(framebuffer);
        var pixels = new byte[size.Width * 4 * size.Height];
        // Copied row by row because RowBytes may exceed width * 4; the resulting array is packed
        // with exactly that stride.
        for (var row = 0; row < size.Height; row++)
            Marshal.Copy(framebuffer.Address + row * framebuffer.RowBytes, pixels, row * size.Width * 4, size.Width * 4);
        return new DecodedPixels(pixels, size.Width, size.Height, size.Width * 4);
    }

    private sealed record DecodedPixels(byte[] Pixels, int Width, int Height, int Stride);

    /// <summary>
    /// Does the inverse of Decode's packing, writing each packed row at the framebuffer's RowBytes;
    /// the caller disposes the returned bitmap.
    /// </summary>
    private static WriteableBitmap ToBitmap(byte[] pixels, int width, int height)
    {
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var framebuffer = bitmap.Lock();
        for (var row = 0; row < height; row++)
            Marshal.Copy(pixels, row * width * 4, framebuffer.Address + row * framebuffer.RowBytes, width * 4);
        return bitmap;
    }
}
