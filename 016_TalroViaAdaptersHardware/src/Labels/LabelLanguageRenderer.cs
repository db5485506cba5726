using System.Globalization;
using System.Text;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Labels;

/// <summary>
/// One drawn label in a printer's own command language: the media geometry, the bitmap as that
/// language's one image command, and the print command with its copy count.
/// </summary>
[EditionFeature(Feature.Labels)]
public static class LabelLanguageRenderer
{
    public static byte[] Render(PrinterLanguage language, MonochromeBitmap bitmap, LabelMedia media, int copies)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentOutOfRangeException.ThrowIfLessThan(copies, 1);
        return language switch
        {
            PrinterLanguage.Tspl => Tspl(bitmap, media, copies),
            PrinterLanguage.Zpl => Zpl(bitmap, media, copies),
            _ => EscPos(bitmap, copies),
        };
    }

    // TSPL: SIZE and GAP/BLINE in millimetres, then BITMAP, whose set bits print white.
    private static byte[] Tspl(MonochromeBitmap bitmap, LabelMedia media, int copies)
    {
        var bytes = new List<byte>();
        var gap = Millimetres(media.GapMicrometres);
        var separator = media.Mark switch
        {
            LabelMediaMark.BlackMark => $"BLINE {gap} mm,0 mm",
            LabelMediaMark.Continuous => "GAP 0 mm,0 mm",
            _ => $"GAP {gap} mm,0 mm",
        };
        Add(bytes, $"SIZE {Millimetres(media.WidthMicrometres)} mm,{Millimetres(media.HeightMicrometres)} mm\r\n{separator}\r\nCLS\r\n");
        Add(bytes, FormattableString.Invariant($"BITMAP 0,0,{bitmap.BytesPerRow},{bitmap.Height},0,"));
        foreach (var packed in bitmap.PackedRows)
        {
            bytes.Add((byte)~packed);
        }

        Add(bytes, FormattableString.Invariant($"\r\nPRINT 1,{copies}\r\n"));
        return bytes.ToArray();
    }

    // ZPL: print width and label length in dots, media tracking, then ^GF with ink bits set.
    private static byte[] Zpl(MonochromeBitmap bitmap, LabelMedia media, int copies)
    {
        var tracking = media.Mark switch
        {
            LabelMediaMark.BlackMark => "M",
            LabelMediaMark.Continuous => "N",
            _ => "Y",
        };
        var total = bitmap.BytesPerRow * bitmap.Height;
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"^XA^MN{tracking}^PW{bitmap.Width}^LL{bitmap.Height}^FO0,0^GFA,{total},{total},{bitmap.BytesPerRow},");
        text.Append(Convert.ToHexString(bitmap.PackedRows));
        text.Append(CultureInfo.InvariantCulture, $"^FS^PQ{copies}^XZ");
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    // ESC/POS: the bitmap as raster bands, once per copy, each followed by a feed.
    private static byte[] EscPos(MonochromeBitmap bitmap, int copies)
    {
        var bytes = new List<byte> { 0x1B, 0x40 };
        for (var copy = 0; copy < copies; copy++)
        {
            bytes.AddRange(EscPosRenderer.Raster(bitmap));
            bytes.Add(0x0A);
        }

        return bytes.ToArray();
    }

    private static string Millimetres(int micrometres) =>
        (micrometres / 1000.0).ToString("0.##", CultureInfo.InvariantCulture);

    private static void Add(List<byte> bytes, string text) => bytes.AddRange(Encoding.ASCII.GetBytes(text));
}
