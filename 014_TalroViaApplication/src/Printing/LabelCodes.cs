using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>A machine-readable code ready to print: its symbol type, its modules and whether
/// it fits. A QR code is not here - it is a 2D matrix, not a module run.</summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelCodeChoice(LabelCodeType Type, IReadOnlyList<bool> Modules, BarcodeFit Fit);

/// <summary>
/// Picker's arithmetic for factory labels: which machine-readable symbol carries a value, and
/// whether it fits the strip.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelCodes
{
    /// <summary>The modules for a value under a symbol, or null when the value cannot carry
    /// that symbol (wrong shape, wrong digit count, or characters Code 128 cannot represent) -
    /// never throws on bad merchandise data.</summary>
    public static IReadOnlyList<bool>? Encode(string value, LabelCodeType type)
    {
        // An empty value has no symbol to carry, so it is rejected before any validator sees it.
        if (string.IsNullOrEmpty(value))
            return null;

        // Each arm is guarded by its own validity check, so a value of the wrong shape falls
        // through to null rather than reaching an encoder.
        return type switch
        {
            LabelCodeType.Ean13 when BarcodeGenerator.IsValidEan13(value) => BarcodeModules.Ean13(value),
            LabelCodeType.UpcA when BarcodeGenerator.IsValidUpcA(value) => LabelSymbols.UpcA(value),
            LabelCodeType.Ean8 when BarcodeGenerator.IsValidEan8(value) => LabelSymbols.Ean8(value),
            LabelCodeType.Code128 when BarcodeModules.CanEncodeCode128(value) => BarcodeModules.Code128(value),
            _ => null
        };
    }

    /// <summary>
    /// The symbol a label should carry and whether it fits.
    ///
    /// <para>An explicit request is honoured exactly - the picker never substitutes a symbol
    /// the operator asked for. A QR request yields no choice.</para>
    ///
    /// <para><b>Automatic</b> tries EAN-13 (or else UPC-A), then Code 128, then EAN-8 - never
    /// QR - and keeps the first that <b>fits</b>. When none fits, it keeps the one that needs
    /// the least width so the caller can still draw and report the shortfall rather than
    /// silently dropping the code.</para>
    ///
    /// <para>A value no symbol can carry under automatic yields no chosen symbol
    /// (<see langword="null"/>).</para>
    /// </summary>
    public static LabelCodeChoice? Choose(string value, LabelCodeType requested, int availableMicrometres, int dotsPerInch)
    {
        // A resolution below one dot per inch would make every width calculation meaningless, so
        // it is rejected before any other check.
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        // QR is a 2D matrix and has no module run here; QrFit handles it separately.
        if (string.IsNullOrEmpty(value) || requested == LabelCodeType.Qr)
            return null;

        // An explicit request gets exactly one attempt, even when it does not fit, so the
        // operator's symbol is never swapped.
        if (requested != LabelCodeType.Auto)
            return Attempt(value, requested, availableMicrometres, dotsPerInch);

        var order = new List<LabelCodeType>();
        // EAN-13 and UPC-A are tried as alternatives, so at most one of them enters the order and
        // neither is tried twice.
        if (BarcodeGenerator.IsValidEan13(value))
            order.Add(LabelCodeType.Ean13);
        else if (BarcodeGenerator.IsValidUpcA(value))
            order.Add(LabelCodeType.UpcA);
        // Code 128 is always tried; Encode still rejects characters it cannot represent.
        order.Add(LabelCodeType.Code128);
        if (BarcodeGenerator.IsValidEan8(value))
            order.Add(LabelCodeType.Ean8);

        // Holds every symbol that encoded but did not fit, in the order tried, for the least-width
        // fallback.
        var fallback = new List<LabelCodeChoice>();
        foreach (var type in order)
        {
            var choice = Attempt(value, type, availableMicrometres, dotsPerInch);
            // A symbol that cannot carry the value is skipped rather than kept as a fallback.
            if (choice is null)
                continue;
            // The first fitting symbol wins even if a later one would be narrower.
            if (choice.Fit.Fits)
                return choice;
            fallback.Add(choice);
        }

        // No symbol fits. Keep the symbol that needs the least width (ties keep the order
        // tried), so a caller still has a real code to draw and can report the shortfall.
        // A value no symbol can carry at all has no choice.
        return fallback.OrderBy(choice => choice.Fit.RequiredMicrometres).FirstOrDefault();
    }

    /// <summary>Whether a QR code of this matrix fits in a region; with no region given,
    /// what the code needs.</summary>
    public static BarcodeFit QrFit(QrMatrix matrix, int dotsPerInch, int moduleDots, int availableMicrometres = 0)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        if (availableMicrometres > 0)
            return LabelCanvas.FitCode(LabelCodeType.Qr, matrix.Size, availableMicrometres, dotsPerInch, moduleDots);

        // No region to fit against, so report what the code needs as what is available.
        var natural = LabelCanvas.FitCode(LabelCodeType.Qr, matrix.Size, int.MaxValue, dotsPerInch, moduleDots);
        // Setting available equal to required makes the result report exactly what the code needs
        // as what is available.
        return natural with { AvailableMicrometres = natural.RequiredMicrometres };
    }

    private static LabelCodeChoice? Attempt(string value, LabelCodeType type, int availableMicrometres, int dotsPerInch)
    {
        var modules = Encode(value, type);
        if (modules is null)
            return null;

        // Module dots of zero are passed for linear symbols; only QR supplies an explicit module
        // size.
        return new LabelCodeChoice(type, modules, LabelCanvas.FitCode(type, modules.Count, availableMicrometres, dotsPerInch, 0));
    }
}
