using System.Text;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Adapters.Hardware.EscPos;

/// <summary>
/// Turns a document into the bytes an ESC/POS printer understands.
///
/// Text is written in code page 437. Characters outside ASCII are mapped through
/// <see cref="ReceiptCharacters"/>; whatever has no mapping is printed as <c>?</c>
/// and counted.
///
/// Only the standard ESC/POS command set is emitted: ESC @ to reset, ESC a
/// for alignment, ESC t for the code page, ESC E for emphasis, GS ! for
/// character size, GS v 0 for raster graphics, GS k for the native barcode
/// symbology, ESC p for the drawer, GS V for the cut.
/// </summary>
public static class EscPosRenderer
{
    /// <summary>
    /// Every byte Encode produces is a single byte below 0x100, so a consumer reading with this
    /// encoding sees only the ASCII range decoded faithfully.
    /// </summary>
    public static Encoding CodePage => Encoding.ASCII;

    private const byte Escape = 0x1B;
    private const byte GroupSeparator = 0x1D;
    private const byte LineFeed = 0x0A;

    /// <summary>
    /// Sent first so styles left by a previous job do not carry into this one, and so code page 0
    /// is selected before any mapped byte is sent.
    /// </summary>
    private static readonly byte[] Initialise = { Escape, 0x40, Escape, 0x74, 0x00 }; // ESC @ ; ESC t 0 (CP437)

    public static RenderedDocument Render(ReceiptDocument document, PrinterProfile profile, bool openDrawer)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        IReadOnlyList<LaidOutLine> lines = ReceiptLayout.Compose(document, profile);

        var builder = new List<byte>(capacity: 1024);
        var unrepresentable = 0;

        builder.AddRange(Initialise);

        foreach (LaidOutLine line in lines)
        {
            if (line.Image is { } bitmap)
            {
                builder.AddRange(Alignment(line.Alignment));
                builder.AddRange(Raster(bitmap));
                builder.AddRange(Alignment(ReceiptAlignment.Left));   // alignment leaks past the image; reset before text
                continue;
            }

            // An empty value, or one too wide for the roll, prints no barcode, but the line's text
            // is still printed.
            if (line.BarcodeValue is { Length: > 0 } barcode && FitsTheRoll(barcode, line.BarcodeSymbology, profile))
            {
                // A barcode is printed centred, ahead of the line's own text.
                builder.AddRange(Alignment(ReceiptAlignment.Centre));
                builder.AddRange(Barcode(barcode, line.BarcodeSymbology, ref unrepresentable));
            }

            builder.AddRange(Alignment(line.Alignment));
            // Size is set after emphasis in the same call, so a scale above one overrides the
            // Large flag rather than adding to it.
            builder.AddRange(Emphasis(line.Emphasis, line.Scale));
            builder.AddRange(Encode(line.Text, ref unrepresentable));
            // Reset after every line, so bold or enlarged text never carries into the next line.
            builder.AddRange(Emphasis(ReceiptEmphasis.Normal));
            builder.Add(LineFeed);
        }

        // Feed the paper past the cutter before cutting, never fewer than five lines.
        builder.AddRange(Alignment(ReceiptAlignment.Left));
        var feedLines = Math.Max(profile.FeedLinesBeforeCut, 5);
        for (var i = 0; i < feedLines; i++)
        {
            builder.Add(LineFeed);
        }

        if (openDrawer && profile.DrawerAttached)
        {
            // A pulse outside 2 to 510 ms throws here, after the whole receipt has been built, so
            // no bytes are returned.
            builder.AddRange(DrawerKick(profile.DrawerKickPulseMilliseconds));
        }

        builder.AddRange(Cut(profile.Cut));

        return new RenderedDocument([.. builder], unrepresentable);
    }

    /// <summary>
    /// ESC p m t1 t2 — pulse drive function on pin `m`, `t1` and `t2` in 2 ms units.
    /// A pulse outside `2..510 ms` cannot be expressed and is refused rather than truncated.
    /// </summary>
    public static byte[] DrawerKick(int pulseMilliseconds)
    {
        if (pulseMilliseconds is < 2 or > 510)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pulseMilliseconds),
                pulseMilliseconds,
                "The ESC/POS kick pulse is one byte of 2 ms steps, so it expresses 2 to 510 ms and nothing outside it.");
        }

        // Odd values round down: 75 ms becomes 37 steps, which is 74 ms.
        var steps = (byte)(pulseMilliseconds / 2);
        // Pin 0, with the same count used for both the on time and the off time.
        return [Escape, 0x70, 0x00, steps, steps];
    }

    private static byte[] Alignment(ReceiptAlignment alignment) => new byte[]
    {
        Escape, 0x61,
        alignment switch { ReceiptAlignment.Centre => 1, ReceiptAlignment.Right => 2, _ => 0 },
    };

    private static IEnumerable<byte> Emphasis(ReceiptEmphasis emphasis, int scale = 1)
    {
        var emphasised = (byte)(emphasis is ReceiptEmphasis.Bold or ReceiptEmphasis.BoldDoubleHeight ? 1 : 0);
        var tall = (byte)(emphasis is ReceiptEmphasis.DoubleHeight or ReceiptEmphasis.BoldDoubleHeight ? 1 : 0);

        // A scale above one enlarges both width and height, up to three times.
        if (scale > 1)
        {
            // The high nibble is the width multiplier minus one and the low nibble is the height
            // multiplier minus one, so a scale of 3 gives 0x22.
            var enlargement = (byte)((Math.Min(scale, 3) - 1) * 0x10 + (Math.Min(scale, 3) - 1));
            tall = enlargement;
        }

        return [Escape, 0x45, emphasised, GroupSeparator, 0x21, tall];
    }

    /// <summary>
    /// Any other behaviour emits no cut bytes, and the paper is only fed.
    /// </summary>
    private static byte[] Cut(CutBehaviour cut) => cut switch
    {
        CutBehaviour.Full => [GroupSeparator, 0x56, 0],
        CutBehaviour.Partial => [GroupSeparator, 0x56, 1],
        _ => [],
    };

    /// <summary>
    /// `GS h`, `GS w`, `GS H`, `GS k m n`, data.
    /// </summary>
    private static List<byte> Barcode(string value, BarcodeSymbology symbology, ref int unrepresentable)
    {
        // EAN-13 goes as it is. Code 128 switches sets where the value allows it;
        // otherwise the whole value is sent in set B with its braces doubled.
        var data = symbology == BarcodeSymbology.Ean13
            ? Encode(value, ref unrepresentable)
            : BarcodeModules.CanEncodeCode128(value)
                ? Code128Data(value)
                : Encode("{B" + value.Replace("{", "{{", StringComparison.Ordinal), ref unrepresentable);

        // The length is a single byte, so data longer than 255 bytes is truncated when cast.
        return
        [
            GroupSeparator, 0x68, 48,                                         // height, dots
            GroupSeparator, 0x77, 2,                                          // module width, dots
            GroupSeparator, 0x48, 0,                                          // HRI print position: none
            GroupSeparator, 0x6B, SymbologyCode(symbology), (byte)data.Length,
            .. data,
            LineFeed,
        ];
    }

    /// <summary>
    /// Example: 95 modules plus a 20-module margin gives 115, times 2 dots is 230 dots, which must
    /// not exceed the dots across the roll.
    /// </summary>
    private static bool FitsTheRoll(string value, BarcodeSymbology symbology, PrinterProfile profile)
    {
        // EAN-13 is always 95 modules. Code 128 is measured from the coder when it can
        // encode the value, otherwise estimated as a single-set symbol.
        var modules = symbology switch
        {
            BarcodeSymbology.Ean13 => 95,
            _ when BarcodeModules.CanEncodeCode128(value) => BarcodeModules.Code128ModuleCount(value),
            _ => 11 * (value.Length + 2) + 13,
        };

        // Drawn two dots per module with a 20-module margin. A symbol that does not
        // fit is left out, never squeezed.
        return (modules + 20) * 2 <= ReceiptRaster.DotsAcross(profile.Width);
    }

    /// <summary>
    /// Code 128 data in the printer's brace notation: a `{C` run packs two digits
    /// into each byte, a `{B` run sends its characters as they are.
    /// </summary>
    private static byte[] Code128Data(string value)
    {
        var bytes = new List<byte>();

        foreach (var run in BarcodeModules.Code128Runs(value))
        {
            bytes.Add((byte)'{');

            if (run.SetC)
            {
                bytes.Add((byte)'C');

                // This loop assumes a set C run always has an even number of digits.
                for (var i = 0; i < run.Text.Length; i += 2)
                {
                    // The digit pair "47" becomes the byte 47.
                    bytes.Add((byte)((run.Text[i] - '0') * 10 + (run.Text[i + 1] - '0')));
                }
            }
            else
            {
                bytes.Add((byte)'B');

                foreach (var symbol in run.Text)
                {
                    // Characters above 0xFF lose their high bits when cast to a byte.
                    bytes.Add((byte)symbol);

                    if (symbol == '{')
                    {
                        bytes.Add((byte)'{');   // `{{` is a literal brace
                    }
                }
            }
        }

        return [.. bytes];
    }

    private static byte SymbologyCode(BarcodeSymbology symbology) => symbology switch
    {
        BarcodeSymbology.Ean13 => 0x43, // `C` — EAN-13
        _ => 0x49,                      // `I` — Code 128
    };

    internal static List<byte> Raster(MonochromeBitmap bitmap)
    {
        // One GS v 0 per band of at most 128 rows.
        var output = new List<byte>();
        var bytesPerRow = bitmap.BytesPerRow;

        for (var top = 0; top < bitmap.Height; top += 128)
        {
            // A bitmap of 300 rows is sent as three bands of 128, 128 and 44 rows.
            var rows = Math.Min(128, bitmap.Height - top);

            output.AddRange([
                GroupSeparator, 0x76, 0x30, 0,
                (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF),
                (byte)(rows & 0xFF), (byte)((rows >> 8) & 0xFF),
            ]);

            output.AddRange(bitmap.PackedRows.Slice(top * bytesPerRow, rows * bytesPerRow));
        }

        return output;
    }

    private static byte[] Encode(string text, ref int unrepresentable)
    {
        // The encoding is always one byte per UTF-16 unit, so a surrogate pair produces two ?s and
        // adds two to the count.
        var bytes = new byte[text.Length];

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (c < 0x80)
            {
                bytes[i] = (byte)c;
                continue;
            }

            if (ReceiptCharacters.TryCp437(c, out var code))
            {
                bytes[i] = code;
                continue;
            }

            // A character with no code page mapping is printed as `?` and counted.
            bytes[i] = (byte)'?';
            unrepresentable++;
        }

        return bytes;
    }
}
