using TalroVia.Application.Printing;

using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace TalroVia.Adapters.Hardware.Layout;

/// <summary>
/// Encodes a payload as a QR code bitmap sized in raster dots.
/// Caller picks dotsAcross; module count follows the content.
/// </summary>
public static class ReceiptQrRaster
{
    public const int QuietModules = 4;
    public const int NormalModuleDots = 5;
    public const int SmallModuleDots = 3;
    private const double WidestShareOfRoll = 0.75;

    /// <summary>
    /// Renders payload into a square monochrome bitmap. Returns null when the payload exceeds QR capacity at error level M.
    /// </summary>
    /// <remarks>
    /// Dots are rounded to an exact whole number of modules. A QR symbol is not decoration: a scanner expects a quiet zone of
    /// at least four modules around it, and a blurred or clipped finder corner fails entirely rather than degrading. Stretching
    /// across a wider roll must never reach into that zone, so the width is capped at the share of the printable area a payload
    /// may occupy and the largest integer module size that still fits is kept. A caller that needs the code larger on a wider
    /// roll must print a longer payload, because more modules is the only extra width QR has to offer.
    /// </remarks>
    public static MonochromeBitmap? Render(string payload, int dotsAcross, int moduleDots = NormalModuleDots)
    {
        ArgumentException.ThrowIfNullOrEmpty(payload);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsAcross, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(moduleDots, 1);

        ByteMatrix matrix;
        try
        {
            matrix = Encode(payload);
        }
        catch (WriterException)
        {
            // The payload does not fit a QR symbol at level M, which is reported as null rather
            // than thrown.
            return null;
        }

        var modules = matrix.Width + (QuietModules * 2);
        // The module size is the smaller of the requested size and what fits in three quarters of
        // dotsAcross, counting the quiet zone on both sides. Example: a 25-module symbol plus 8
        // quiet modules is 33; on 576 dots, 576 × 0.75 / 33 = 13, so 5 is kept and the side is 165
        // dots.
        var fitModuleDots = Math.Min(moduleDots, (int)(dotsAcross * WidestShareOfRoll / modules));
        // Below two dots per module the symbol is refused rather than printed too fine to scan.
        // The caller gets null, as it does for oversized payloads.
        if (fitModuleDots < 2)
        {
            return null;
        }

        var side = modules * fitModuleDots;
        // Each row is padded to whole bytes, so a 165-dot side takes 21 bytes per row.
        var stride = (side + 7) / 8;
        var data = new byte[stride * side];
        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                if (matrix[x, y] != 1)
                {
                    continue;
                }

                var left = (x + QuietModules) * fitModuleDots;
                var top = (y + QuietModules) * fitModuleDots;
                for (var dy = 0; dy < fitModuleDots; dy++)
                {
                    var row = (top + dy) * stride;
                    for (var dx = 0; dx < fitModuleDots; dx++)
                    {
                        var raster = left + dx;
                        // Bits are packed most significant first, so dot 0 of a row is bit 0x80 of
                        // its first byte.
                        data[row + (raster / 8)] |= (byte)(0x80 >> (raster % 8));
                    }
                }
            }
        }

        return new MonochromeBitmap(side, side, data);
    }

    private static ByteMatrix Encode(string payload)
    {
        // Pure ASCII payloads pass no hints and keep the encoder's default character set. Anything
        // wider is encoded as UTF-8.
        Dictionary<EncodeHintType, object>? hints = payload.All(character => character < 128)
            ? null
            : new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" } };

        return Encoder.encode(payload, ErrorCorrectionLevel.M, hints).Matrix;
    }
}
