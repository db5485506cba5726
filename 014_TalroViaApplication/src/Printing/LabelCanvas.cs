using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>One material a job draws, in dots of the printer it will reach.</summary>
[EditionFeature(Feature.Labels)]
public readonly record struct DotRectangle(int X, int Y, int Width, int Height)
{
    /// <summary>Right edge, one past the last drawn dot.</summary>
    public int Right => X + Width;

    /// <summary>Bottom edge, one past the last drawn dot.</summary>
    public int Bottom => Y + Height;

    /// <summary>True when any dot lies in both.</summary>
    public bool Overlaps(DotRectangle other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>True when every dot of this rectangle lies inside <paramref name="outer"/>.</summary>
    public bool InsideIn(DotRectangle outer) =>
        X >= outer.X && Y >= outer.Y && Right <= outer.Right && Bottom <= outer.Bottom;
}

/// <summary>What one drawing is, after every rule has been applied.</summary>
[EditionFeature(Feature.Labels)]
public enum LabelDrawKind
{
    /// <summary>Text, in a named bundled font at a measured size.</summary>
    Text,

    /// <summary>A bar symbology, with its human-readable digits underneath when asked for.</summary>
    Bars,

    /// <summary>A logo already reduced to black and white.</summary>
    Image,

    /// <summary>A QR over its carried raster.</summary>
    Qr
}

/// <summary>Everything a report fills in for one stock instance.</summary>
[EditionFeature(Feature.Labels)]
public readonly record struct LabelFieldValues(
    IReadOnlyDictionary<LabelFieldKind, string> Text,
    MonochromeBitmap? Logo = null);

/// <summary>
/// Validates and composes labels, in printer dots.
///
/// Every measure is resolved against the dot density the job will be
/// printed at.
/// </summary>
[EditionFeature(Feature.Labels)]
public static class LabelCanvas
{
    /// <summary>
    /// The micrometres in one inch, the basis of every dot conversion.
    /// </summary>
    public const int MicrometresPerInch = 25_400;

    /// <summary>The EAN-13 reference: 95 modules per 2.96 cm.</summary>
    public const int NominalEanModuleMicrometres = 330;

    /// <summary>
    /// The scannable magnification range for GS1 symbols, relative to the 330 µm module.
    /// </summary>
    public const int MinimumMagnificationPercent = 80;
    public const int MaximumMagnificationPercent = 200;

    /// <summary>The thinnest module a printer head resolves cleanly.</summary>
    public const int MinimumQrModuleDots = 3;

    /// <summary>Beyond this the symbol outgrows any sensible shelf label.</summary>
    public const int MaximumQrModuleDots = 10;

    /// <summary>A millimetre-or-micrometre measurement expressed in dots.</summary>
    public static int Dots(int micrometres, int dotsPerInch)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);
        // Rounds to the nearest dot by adding half an inch of micrometres before dividing. At 203
        // dpi, 330 µm gives (330 × 203 + 12 700) / 25 400 = 3.14, so 3 dots. Widening to long
        // keeps large micrometre values times high densities from overflowing int.
        return (int)(((long)micrometres * dotsPerInch + MicrometresPerInch / 2) / MicrometresPerInch);
    }

    /// <summary>The same dots, back in micrometres.</summary>
    public static int Micrometres(int dots, int dotsPerInch)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);
        // The inverse rounding of Dots, to the nearest micrometre. A 3 dot module at 203 dpi comes
        // back as (76 200 + 101) / 203 = 375 µm, not the 330 it came from, so a round trip can
        // drift by up to half a dot.
        return (int)((dots * (long)MicrometresPerInch + dotsPerInch / 2) / dotsPerInch);
    }

    /// <summary>
    /// Modules one symbology draws, excluding its quiet zones.
    ///
    /// Defaults to zero modules when a symbology has no overload yet,
    /// so callers never divide by it.
    /// </summary>
    public static int SymbolModules(BarcodeSymbology symbology) =>
        symbology switch
        {
            BarcodeSymbology.Ean13 => 95,
            _ => 0,
        };

    /// <summary>Clear modules a symbology demands on either side of its code.</summary>
    public static int QuietZoneModules(BarcodeSymbology symbology) =>
        symbology switch
        {
            BarcodeSymbology.Ean13 => 18,
            _ => 0,
        };

    /// <summary>The symbology's drawn height at 100%.</summary>
    public static int NominalHeightMicrometres(BarcodeSymbology symbology) =>
        symbology switch
        {
            BarcodeSymbology.Ean13 => 22_850,
            _ => 0,
        };

    /// <summary>Fit of one catalogue symbology within <paramref name="availableWidthMicrometres"/>.</summary>
    public static BarcodeFit Fit(BarcodeSymbology symbology, int availableWidthMicrometres, int dotsPerInch)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        var modules = SymbolModules(symbology);
        // A symbology with no module count returns a non-fitting result, which avoids a zero-width
        // fit.
        if (modules == 0)
            return new(false, 0, 0, 0, 0, 0, availableWidthMicrometres, 0);

        return FitCode(LabelCodeType.Ean13, modules, availableWidthMicrometres, dotsPerInch, 0);
    }

    /// <summary>The thinnest module, in dots, a symbology is drawn with; zero for GS1 symbols.</summary>
    public static int MinimumModuleDots(LabelCodeType type) =>
        type switch
        {
            LabelCodeType.Code128 => 2,
            LabelCodeType.Qr => 3,
            _ => 0,
        };

    /// <summary>
    /// Modules one published symbology draws, excluding its quiet zones.
    ///
    /// <see cref="LabelCodeType.Code128"/> and <see cref="LabelCodeType.Qr"/>
    /// report zero, so their callers supply the module count.
    /// </summary>
    public static int SymbolModules(LabelCodeType type) =>
        type switch
        {
            LabelCodeType.Ean13 or LabelCodeType.UpcA => 95,
            LabelCodeType.Ean8 => 67,
            _ => 0,
        };

    /// <summary>Clear modules a symbology demands on either side of its drawn field.</summary>
    public static int QuietZoneModules(LabelCodeType type) =>
        type switch
        {
            LabelCodeType.Ean13 => 18,
            LabelCodeType.UpcA => 18,
            LabelCodeType.Ean8 => 14,
            LabelCodeType.Code128 => 20,
            LabelCodeType.Qr => 8,
            _ => 0,
        };

    /// <summary>Drawn height of the code at 100%, in micrometres.</summary>
    public static int NominalHeightMicrometres(LabelCodeType type) =>
        type switch
        {
            LabelCodeType.Ean13 => 22_850,
            LabelCodeType.UpcA => 25_930,
            LabelCodeType.Ean8 => 18_230,
            _ => 0,
        };

    /// <summary>
    /// Magnification for one linear symbol at a fixed module width.
    ///
    /// <paramref name="moduleDots"/> is the module already derived from
    /// <paramref name="dotsPerInch"/>, so the same 330 micrometres of foil
    /// become a 3 dot module at 203 and a 4 dot module at 300 while the
    /// result stays between 80% and 200%.
    /// </summary>
    public static BarcodeFit FitCode(
        LabelCodeType type, int symbolModules, int availableWidthMicrometres, int dotsPerInch, int moduleDots = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        if (type is not (LabelCodeType.Ean13 or LabelCodeType.UpcA or LabelCodeType.Ean8
                or LabelCodeType.Code128 or LabelCodeType.Qr))
            return new(false, 0, 0, 0, 0, 0, availableWidthMicrometres, 0);

        var standard = SymbolModules(type);
        // The published count wins for EAN and UPC. Code128 and QR report zero, so they fall back
        // to the caller's count.
        var modules = standard > 0 ? standard : symbolModules;
        var quiet = QuietZoneModules(type);
        var minimum = MinimumModuleDots(type);

        var percent = 0;
        bool scannable;
        if (minimum == 0)
        {
            // GS1 symbols: the thinnest module that reaches the minimum magnification.
            moduleDots = 1;
            // Steps up one dot at a time until the module reaches 80%. The cap of 64 only bounds
            // the loop, and if it is reached the last percent still decides scannability.
            for (; moduleDots <= 64; moduleDots++)
            {
                // Magnification is taken from the rounded-back width of a whole-dot module, never
                // from the requested width. At 203 dpi one dot is 125 µm, or 37%, two dots are 250
                // µm, or 75%, and three are 375 µm, or 113%, so 3 is the first that reaches 80%.
                percent = Micrometres(moduleDots, dotsPerInch) * 100 / NominalEanModuleMicrometres;
                if (percent >= MinimumMagnificationPercent) break;
            }
            // The first width that reaches 80% can overshoot 200% at very low densities, so the
            // upper bound is checked as well.
            scannable = percent >= MinimumMagnificationPercent && percent <= MaximumMagnificationPercent;
        }
        else
        {
            // A caller-supplied module of zero or less means "use the thinnest allowed". Any
            // positive value is kept as given and judged against the minimum below.
            if (moduleDots <= 0) moduleDots = minimum;
            // Only QR has an upper module limit here. Code128 accepts any module at or above its
            // minimum.
            scannable = moduleDots >= minimum && (type != LabelCodeType.Qr || moduleDots <= MaximumQrModuleDots);
        }

        var drawn = modules * moduleDots;
        var quietDots = quiet * moduleDots;
        // The required width includes the quiet zones, counted once with their module total.
        // EAN-13 at 3 dots and 203 dpi needs (95 + 18) × 3 = 339 dots, which is 42 416 µm.
        var required = Micrometres(drawn + quietDots, dotsPerInch);

        return new(
            scannable && required <= availableWidthMicrometres,
            moduleDots,
            percent,
            drawn,
            quietDots,
            required,
            availableWidthMicrometres,
            NominalHeightMicrometres(type) * percent / 100);
    }

    /// <summary>
    /// Gives every barcode or QR <paramref name="template"/> asks for room, at
    /// a module a scanner decodes with the label at arm's length.
    /// </summary>
    public static IReadOnlyList<LabelRefusal> Validate(
        LabelTemplate template, int dotsPerInch, ILabelQrEncoder? qr = null, LabelFieldValues? values = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        var refusals = new List<LabelRefusal>();

        var nonPositive =
            template.UsableWidthMicrometres <= 0 || template.UsableHeightMicrometres <= 0;
        // A template whose margins leave no usable area gets this single refusal, and its elements
        // are not checked.
        if (nonPositive)
        {
            refusals.Add(new(
                LabelRefusalReason.MediaSmallerThanItsMargins,
                -1,
                default,
                template.MarginLeftMicrometres + template.MarginRightMicrometres,
                template.WidthMicrometres,
                0,
                false));
            return refusals.AsReadOnly();
        }

        foreach (var element in template.Elements)
        {
            var usableRight = template.WidthMicrometres - template.MarginRightMicrometres;
            var usableBottom = template.HeightMicrometres - template.MarginBottomMicrometres;
            var overRight = element.RightMicrometres - usableRight;
            var overBottom = element.BottomMicrometres - usableBottom;
            var outside = element.XMicrometres < template.MarginLeftMicrometres
                || element.YMicrometres < template.MarginTopMicrometres
                || overRight > 0
                || overBottom > 0;
            if (outside)
            {
                // Reports whichever edge overshoots further. A tie, or an overshoot only on the
                // left or top, reports the right edge.
                var overBottomSide = overBottom > overRight;
                refusals.Add(new(
                    LabelRefusalReason.ElementOutsideMargins,
                    element.Ordinal,
                    element.Field,
                    overBottomSide ? element.BottomMicrometres : element.RightMicrometres,
                    overBottomSide ? usableBottom : usableRight,
                    0,
                    false));
            }

            // Margin checks apply to every element. The rules below apply only to codes.
            if (!element.IsBarcode && !element.IsQr) continue;

            if (element.IsBarcode
                && !element.ShowDigits
                && template.Kind == LabelTemplateKind.Product)
            {
                refusals.Add(new(
                    LabelRefusalReason.DigitsRemovedFromProductLabel,
                    element.Ordinal,
                    element.Field,
                    0,
                    0,
                    0,
                    false));
            }

            var collides = template.Elements.Any(other =>
                other.Ordinal != element.Ordinal && other.Overlaps(element));
            if (collides)
            {
                refusals.Add(new(
                    LabelRefusalReason.BarcodeOverlapped,
                    element.Ordinal,
                    element.Field,
                    0,
                    0,
                    0,
                    false));
            }

            if (element.IsQr)
            {
                ValidateQr(element, dotsPerInch, qr, values, refusals);
                continue;
            }

            if (!TryFitLinear(element, dotsPerInch, values, out var fit, out var symbology)) continue;

            // GS1 codes outside 80–200% get the magnification refusal in place of the width
            // refusal, so only one of the two is added per element.
            var supplemental = HasGs1Band(symbology)
                && (fit.MagnificationPercent < MinimumMagnificationPercent
                    || fit.MagnificationPercent > MaximumMagnificationPercent);
            if (supplemental)
            {
                refusals.Add(new(
                    LabelRefusalReason.BarcodeMagnificationOutOfRange,
                    element.Ordinal,
                    element.Field,
                    fit.RequiredMicrometres,
                    fit.AvailableMicrometres,
                    fit.MagnificationPercent,
                    false));
            }
            else if (!fit.Fits)
            {
                refusals.Add(new(
                    LabelRefusalReason.BarcodeWiderThanItsBox,
                    element.Ordinal,
                    element.Field,
                    fit.RequiredMicrometres,
                    fit.AvailableMicrometres,
                    fit.MagnificationPercent,
                    false));
            }

            // A short bar height is the only refusal added as a warning (true). IsRefused ignores
            // it.
            if (fit.NominalHeightMicrometres > element.HeightMicrometres)
            {
                refusals.Add(new(
                    LabelRefusalReason.BarcodeHeightTruncated,
                    element.Ordinal,
                    element.Field,
                    fit.NominalHeightMicrometres,
                    element.HeightMicrometres,
                    fit.MagnificationPercent,
                    true));
            }
        }

        return refusals.AsReadOnly();
    }

    /// <summary>True when any refusal of the set is more than a warning.</summary>
    public static bool IsRefused(IReadOnlyList<LabelRefusal> refusals)
    {
        ArgumentNullException.ThrowIfNull(refusals);
        // An empty set is not refused.
        return refusals.Any(refusal => !refusal.IsWarning);
    }

    /// <summary>Composes one template with the one record, at one density.</summary>
    public static LabelPlan Compose(
        LabelTemplate template, LabelFieldValues values, int dotsPerInch, ILabelQrEncoder? qr = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        // The values are a struct, so only the text dictionary inside them can be null.
        ArgumentNullException.ThrowIfNull(values.Text);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        var drawings = new List<LabelDrawing>();

        foreach (var element in template.Elements)
        {
            var box = new DotRectangle(
                Dots(element.XMicrometres, dotsPerInch),
                Dots(element.YMicrometres, dotsPerInch),
                Dots(element.WidthMicrometres, dotsPerInch),
                Dots(element.HeightMicrometres, dotsPerInch));

            // A logo element with no logo supplied draws nothing. It never falls back to text.
            if (element.Field == LabelFieldKind.BusinessLogo)
            {
                if (values.Logo is { } logo)
                {
                    drawings.Add(new(LabelDrawKind.Image, box, element.Field, string.Empty,
                        element.Alignment, element.RotationDegrees, 800, false, null, 0, 0, logo));
                }
                continue;
            }

            if (element.IsBarcode || element.IsQr)
            {
                var value = CodeValue(element, values) ?? string.Empty;
                // A missing or empty code value draws nothing, rather than drawing an empty
                // symbol.
                if (value.Length == 0) continue;

                if (element.IsQr)
                {
                    var qrDrawing = QrDrawing(element, box, value, dotsPerInch, qr);
                    if (qrDrawing is not null) drawings.Add(qrDrawing);
                    continue;
                }

                drawings.Add(Bars(element, box, value, dotsPerInch));
                continue;
            }

            var text = element.Field == LabelFieldKind.CustomLine
                ? element.CustomText
                : values.Text.TryGetValue(element.Field, out var field) ? field : string.Empty;
            // Empty text is skipped, so a missing field leaves no drawing.
            if (text.Length == 0) continue;

            drawings.Add(TextDrawing(element, box, text));
        }

        return new LabelPlan(
            Dots(template.WidthMicrometres, dotsPerInch),
            Dots(template.HeightMicrometres, dotsPerInch),
            template.OrientationDegrees,
            drawings.AsReadOnly(),
            dotsPerInch);
    }

    /// <summary>True when a bars element draws <paramref name="value"/> at <paramref name="dotsPerInch"/>.</summary>
    public static bool DrawsBars(LabelElement element, string value, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(value);

        if (value.Length == 0) return false;

        var choice = ChooseFor(element, value, dotsPerInch);
        return choice is not null && choice.Fit.Fits;
    }

    /// <summary>GS1 codes carry the separate supplemental-width rule.</summary>
    private static bool HasGs1Band(LabelCodeType type) =>
        type is LabelCodeType.Ean13 or LabelCodeType.UpcA or LabelCodeType.Ean8;

    private static string? CodeValue(LabelElement element, LabelFieldValues? values)
    {
        // A Text source uses the element's own text even when no record is supplied. Null is
        // returned only when a record is needed and absent.
        if (element.CodeSource == LabelCodeSource.Text) return element.CustomText;
        if (values is not { } documents) return null;

        var field = element.CodeSource == LabelCodeSource.Sku ? LabelFieldKind.Sku : LabelFieldKind.Barcode;
        // A missing field yields an empty string rather than null, so callers can tell "record
        // without value" apart from "no record".
        return documents.Text.TryGetValue(field, out var text) ? text : string.Empty;
    }

    private static LabelCodeChoice? ChooseFor(LabelElement element, string value, int dotsPerInch)
    {
        var type = element.CodeType;
        // Auto and QR elements fall back to EAN-family detection. Any value other than a valid
        // EAN-13, UPC-A or EAN-8, or any non-EAN-13 symbology, gets no choice.
        if (type is LabelCodeType.Auto or LabelCodeType.Qr)
        {
            if ((element.Symbology ?? BarcodeSymbology.Ean13) != BarcodeSymbology.Ean13
                || (!BarcodeGenerator.IsValidEan13(value)
                    && !BarcodeGenerator.IsValidUpcA(value)
                    && !BarcodeGenerator.IsValidEan8(value))) return null;
            type = LabelCodeType.Auto;
        }

        return LabelCodes.Choose(value, type, element.WidthMicrometres, dotsPerInch);
    }

    /// <summary>
    /// A linear symbol's fit for <paramref name="element"/>, the type it draws as,
    /// and whether LabelCanvas gives it a fit at all.
    /// </summary>
    private static bool TryFitLinear(
        LabelElement element, int dotsPerInch, LabelFieldValues? values, out BarcodeFit fit, out LabelCodeType type)
    {
        fit = default;
        type = LabelCodeType.Auto;

        var value = CodeValue(element, values);
        if (value is not null)
        {
            if (value.Length == 0) return false;

            var choice = ChooseFor(element, value, dotsPerInch);
            if (choice is null) return false;

            type = choice.Type;
            fit = choice.Fit;
            return true;
        }

        // Without a record the value is unknown, so the element is checked at the nominal size of
        // its declared type, or of EAN-13 for Auto and QR.
        type = element.CodeType == LabelCodeType.Auto || element.CodeType == LabelCodeType.Qr
            ? (element.Symbology ?? BarcodeSymbology.Ean13) == BarcodeSymbology.Ean13 ? LabelCodeType.Ean13 : LabelCodeType.Auto
            : element.CodeType;

        // Without a value, only GS1 types can be fitted, because the others need a module count
        // taken from the data.
        if (!HasGs1Band(type)) return false;

        fit = FitCode(type, SymbolModules(type), element.WidthMicrometres, dotsPerInch, 0);
        return true;
    }

    private static void ValidateQr(
        LabelElement element,
        int dotsPerInch,
        ILabelQrEncoder? qr,
        LabelFieldValues? values,
        List<LabelRefusal> refusals)
    {
        // A module of zero means "choose automatically". Any explicit value must lie in 3–10 dots.
        var fixedModule = element.ModuleDots != 0;
        if (fixedModule && (element.ModuleDots < MinimumQrModuleDots || element.ModuleDots > MaximumQrModuleDots))
        {
            refusals.Add(new(
                LabelRefusalReason.BarcodeMagnificationOutOfRange,
                element.Ordinal,
                element.Field,
                0,
                0,
                0,
                false));
            return;
        }

        var value = CodeValue(element, values);
        if (value is not null && value.Length == 0) return;

        // A QR is square, so it must fit the shorter side of its box.
        var available = Math.Min(element.WidthMicrometres, element.HeightMicrometres);
        // Twenty-one modules is the smallest QR version. It is used when there is no value or no
        // encoder to measure the real size.
        var modules = 21;
        if (value is not null && qr is not null)
        {
            var matrix = qr.Encode(value);
            // A value the encoder cannot encode adds no refusal here.
            if (matrix is null) return;
            modules = matrix.Size;
        }

        var fit = FitCode(LabelCodeType.Qr, modules, available, dotsPerInch, element.ModuleDots);
        if (!fit.Fits)
        {
            refusals.Add(new(
                LabelRefusalReason.BarcodeWiderThanItsBox,
                element.Ordinal,
                element.Field,
                fit.RequiredMicrometres,
                fit.AvailableMicrometres,
                0,
                false));
        }
    }

    private static LabelDrawing? QrDrawing(
        LabelElement element, DotRectangle box, string value, int dotsPerInch, ILabelQrEncoder? qr)
    {
        var matrix = qr?.Encode(value);
        // With no encoder, or a value it rejects, the QR is silently left out of the plan.
        if (matrix is null) return null;

        var fit = LabelCodes.QrFit(matrix, dotsPerInch, element.ModuleDots, 0);
        return new LabelDrawing(
            LabelDrawKind.Qr,
            box,
            element.Field,
            string.Empty,
            element.Alignment,
            element.RotationDegrees,
            800,
            false,
            null,
            fit.ModuleDots,
            0,
            null,
            false,
            false,
            matrix);
    }

    private static LabelDrawing TextDrawing(LabelElement element, DotRectangle box, string text) =>
        new(
            LabelDrawKind.Text,
            box,
            element.Field,
            text,
            element.Alignment,
            element.RotationDegrees,
            element.PointSizeHundredths,
            element.Bold,
            null,
            0,
            0,
            null,
            element.Inverse,
            element.Strike);

    private static LabelDrawing Bars(LabelElement element, DotRectangle box, string value, int dotsPerInch)
    {
        var choice = ChooseFor(element, value, dotsPerInch);
        // A value that cannot be drawn as bars falls back to plain text in the same box, so the
        // data still appears on the label.
        if (choice is null) return TextDrawing(element, box, value);

        var fit = choice.Fit;
        var digits = element.ShowDigits
            ? Math.Max(1, Dots(element.PointSizeHundredths * MicrometresPerInch / 7200, dotsPerInch))
            : 0;

        return new LabelDrawing(
            LabelDrawKind.Bars,
            box,
            element.Field,
            element.ShowDigits ? value : string.Empty,
            element.Alignment,
            element.RotationDegrees,
            element.PointSizeHundredths,
            element.Bold,
            choice.Modules,
            fit.ModuleDots,
            Math.Max(1, box.Height - digits),
            null);
    }
}
