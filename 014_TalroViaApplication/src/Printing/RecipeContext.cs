using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Everything about the page that a row needs to decide whether it fits, at one point size.
/// The composer searches the scale by asking the same measuring questions again and again,
/// so the answers for the same text, width and size are measured once and kept here.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
internal sealed class RecipeContext
{
    private const int ThousandthsOne = 1000;
    private readonly Dictionary<(string Text, int PointSizeHundredths, bool Bold), int> widths = [];
    private readonly Dictionary<(int PointSizeHundredths, bool Bold), int> lineHeights = [];
    private readonly Dictionary<(string Text, int Width, int PointSizeHundredths, bool Bold), int> lineCounts = [];
    private readonly Dictionary<string, QrMatrix?> matrices = [];

    /// <summary>
    /// Every size below is in micrometres unless its name says otherwise.
    /// </summary>
    public RecipeContext(LabelRecipeInput input)
    {
        // The layout's numbers in one place, derived from the same inputs every time.
        // The padding comes to one and a half millimetres on a small label and at most three on a larger one.
        Input = input;
        Dpi = input.DotsPerInch;
        Stock = input.Stock;
        Width = Stock.WidthMicrometres;
        Height = Stock.HeightMicrometres;

        var smallest = (long)Math.Min(Width, Height);
        // For example, a smallest side of 25000 gives (150000+25000)/50000 = 3, times 500 = 1500.
        // A side of 50000 gives 6 × 500 = 3000. The clamp keeps the result between those two.
        Pad = (int)Math.Clamp((smallest * 6L + 25000L) / 50000L * 500L, 1500, 3000);
        X0 = Pad;
        Y0 = Pad;
        InnerWidth = Width - 2 * Pad;
        InnerHeight = Height - 2 * Pad;

        // The reading size is the inner height, or fifty-five hundredths of the inner width when that is less.
        Reading = (int)Math.Min(InnerHeight, (long)InnerWidth * 55 / 100);
        TextFactorThousandths = input.Choices.TextSize switch
        {
            LabelTextSize.Small => 850,
            LabelTextSize.Large => 1200,
            _ => 1000,
        };
        // When Reading equals InnerHeight, this is 10000/13, which is 769, so it is clamped up to
        // 1000. The factor rises above 1000, up to 1600, only when the width limits Reading.
        var announcable = (int)Math.Clamp(InnerHeight * 10000L / (Reading * 13L), 1000L, 1600L);
        // For example, Large text with the factor at 1600 gives 1200 × 1600 / 1000 = 1920.
        MaximumScaleThousandths = TextFactorThousandths * announcable / ThousandthsOne;
        // For example, an inner height of 40000 gives a gap of 800. The gap is always between 300
        // and 1500.
        Gap = (int)Math.Clamp(InnerHeight / 50L, 300L, 1500L);
        // A second line for the name is allowed only on labels at least 24000 tall.
        MaximumNameLines = InnerHeight >= 24000 ? 2 : 1;
        OneDotMicrometres = LabelCanvas.Micrometres(1, Dpi);
        Line = input.Choices.Line.Trim();
    }

    /// <summary>Everything the label has to say, and how it asked to say it.</summary>
    public LabelRecipeInput Input { get; }

    public LabelStock Stock { get; }

    public int Dpi { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The margin between the label's edge and everything printed on it.</summary>
    public int Pad { get; }

    /// <summary>The left edge of the usable page.</summary>
    public int X0 { get; }

    /// <summary>The top edge of the usable page.</summary>
    public int Y0 { get; }

    public int InnerWidth { get; }

    public int InnerHeight { get; }

    /// <summary>
    /// The unit every relative text size is measured against.
    /// </summary>
    public int Reading { get; }

    /// <summary>The chosen small/medium/large text size, in thousandths, as a multiplier on the biggest scale.</summary>
    public int TextFactorThousandths { get; }

    /// <summary>The biggest scale the search tries, in thousandths.</summary>
    public int MaximumScaleThousandths { get; }

    public int Gap { get; }

    public int MaximumNameLines { get; }

    public int OneDotMicrometres { get; }

    /// <summary>The custom line being added to this one label, trimmed.</summary>
    public string Line { get; }

    /// <summary>
    /// The page counts as wide enough when its inner width is at least 1.15 times its inner height.
    /// </summary>
    public bool IsWideEnoughForQrBeside =>
        InnerWidth * 100L >= InnerHeight * 115L;

    /// <summary>
    /// Text beside a barcode needs a width of at least 1.75 times the height, and at least 60000 in
    /// absolute width.
    /// </summary>
    public bool IsWideEnoughForSplit =>
        InnerWidth * 100L >= InnerHeight * 175L && InnerWidth >= 60000;

    public bool HasLogo => Input.Values.Logo is not null;

    /// <summary>The text given for a field, or empty when nothing was given for it.</summary>
    public string ValueOf(LabelFieldKind kind) =>
        kind == LabelFieldKind.CustomLine ? Line :
        Input.Values.Text.TryGetValue(kind, out var value) && !string.IsNullOrWhiteSpace(value) ? value : string.Empty;

    public bool Has(LabelFieldKind kind) =>
        ValueOf(kind).Length > 0;

    /// <summary>The code labels carry inside themselves.</summary>
    public string CodeValue(LabelCodeValue source) =>
        ValueOf(source == LabelCodeValue.Sku ? LabelFieldKind.Sku : LabelFieldKind.Barcode);

    public string QrValue() =>
        Input.Choices.QrValue == LabelCodeValue.Text
            ? Input.Choices.QrText.Trim()
            : CodeValue(Input.Choices.QrValue);

    /// <summary>The square for a value, or <see langword="null"/> beyond what the engine draws.</summary>
    public QrMatrix? Matrix(string value)
    {
        if (value.Length == 0)
        {
            return null;
        }

        // A null result is cached as well, so a value the encoder rejects is not encoded again.
        if (!matrices.TryGetValue(value, out var matrix))
        {
            matrix = Input.Qr.Encode(value);
            matrices[value] = matrix;
        }

        return matrix;
    }

    /// <summary>
    /// The caption chosen for a fact, in the words the label carries.
    /// </summary>
    public string Caption(LabelLeftOutKind key) => key switch
    {
        LabelLeftOutKind.Mrp => Input.Captions.Mrp,
        LabelLeftOutKind.Batch => Input.Captions.Batch,
        LabelLeftOutKind.Expiry => Input.Captions.Expiry,
        LabelLeftOutKind.Manufactured => Input.Captions.Manufactured,
        LabelLeftOutKind.Sku => Input.Captions.Sku,
        LabelLeftOutKind.Warranty => Input.Captions.Warranty,
        LabelLeftOutKind.ShopPhone => Input.Captions.Phone,
        LabelLeftOutKind.Brand => Input.Captions.Brand,
        LabelLeftOutKind.PromoPrice => Input.Captions.Now,
        LabelLeftOutKind.PromoUntil => Input.Captions.Until,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "This field has no caption."),
    };

    /// <summary>
    /// The most dots whose width is at most a distance: what a distance means
    /// once it has to be a whole number of dots.
    /// </summary>
    public int DotsWithin(int micrometres)
    {
        // Starts one dot above the estimate and steps down until the width is within the distance.
        var dots = (int)((long)micrometres * this.Dpi / 25400L + 1L);
        // Walking down by whole dots fixes any rounding in the estimate. For example, 1000
        // micrometres at 203 dpi starts at 8 dots.
        while (dots > 0 && LabelCanvas.Micrometres(dots, this.Dpi) > micrometres)
        {
            dots--;
        }

        return dots;
    }

    // ── Measured text, measured once ──────────────────────────────────────

    /// <summary>How wide text will be, at one resolution, one size and weight.</summary>
    public int TextWidth(string text, int pointSizeHundredths, bool bold)
    {
        var key = (text, pointSizeHundredths, bold);

        if (!widths.TryGetValue(key, out var width))
        {
            width = Input.Metrics.WidthMicrometres(text, pointSizeHundredths, bold, Dpi);
            widths[key] = width;
        }

        return width;
    }

    /// <summary>The distance between two lines of text, at one size and weight.</summary>
    public int LineHeight(int pointSizeHundredths, bool bold)
    {
        var key = (pointSizeHundredths, bold);

        if (!lineHeights.TryGetValue(key, out var height))
        {
            height = Input.Metrics.LineHeightMicrometres(pointSizeHundredths, bold, Dpi);
            lineHeights[key] = height;
        }

        return height;
    }

    /// <summary>Where a line of text's baseline sits, from the top of its own space.</summary>
    public int Ascent(int pointSizeHundredths, bool bold) =>
        (int)(LineHeight(pointSizeHundredths, bold) * 1079L / 1330);

    public TextFit Fit(string text, int width, int height, int pointSizeHundredths, bool bold, int minimumPointSizeHundredths)
    {
        var size = pointSizeHundredths;

        while (true)
        {
            var lineHeight = LineHeight(size, bold);
            // Adding one dot of tolerance lets text fit when its height misses only through dot
            // rounding.
            var maxLines = lineHeight <= 0 ? 0 : (height + OneDotMicrometres) / lineHeight;
            var lines = LineCount(text, width, size, bold);
            var fits = maxLines >= 1 && lines <= maxLines;

            // A negative minimum turns shrinking off: the size is tried once, and the result may
            // not fit.
            if (fits || minimumPointSizeHundredths < 0 || size <= minimumPointSizeHundredths)
            {
                return new TextFit(fits, size, lines, lineHeight);
            }

            // Shrinks in half-point steps but never below the minimum, so the loop always ends.
            size = Math.Max(minimumPointSizeHundredths, size - 50);
        }
    }

    public int LineCount(string text, int width, int pointSizeHundredths, bool bold)
    {
        var key = (text, width, pointSizeHundredths, bold);

        if (!lineCounts.TryGetValue(key, out var lines))
        {
            // At least one line is counted, even for empty text.
            lines = Math.Max(1, Input.Metrics.LineCount(text, width, pointSizeHundredths, bold, Dpi));
            lineCounts[key] = lines;
        }

        return lines;
    }

    // ── Relative sizes ────────────────────────────────────────────────────

    /// <summary>
    /// A point size in hundredths for a text size at a scale, taken from the reading size,
    /// rounded to the half point and kept within that text size's bounds.
    /// </summary>
    public int Points(RecipeTextSize size, int scaleThousandths)
    {
        var (numerator, lower, upper) = size switch
        {
            RecipeTextSize.Name => (300, 6, 26),
            RecipeTextSize.Hero => (520, 7, 76),
            RecipeTextSize.HeroXl => (800, 8, 96),
            RecipeTextSize.Mid => (240, 6, 20),
            RecipeTextSize.Small => (190, 6, 13),
            _ => (440, 7, 40),
        };

        // For example, Name with Reading 20000 at scale 1000 gives 6e9. Adding 2.5e8 and dividing
        // by 5e8 gives 12, times 50 = 600, which is 6 points.
        var unground = (long)numerator * this.Reading * scaleThousandths;
        unground = (unground + 250000000L) / 500000000L * 50L;

        // Bounds are given in whole points, so they are converted to hundredths.
        return (int)Math.Clamp(unground, lower * 100L, upper * 100L);
    }

    /// <summary>
    /// A point size in hundredths scaled by a ratio, rounded to the half point.
    /// </summary>
    public static int HalfPoints(int hundredths, int numerator, int denominator)
    {
        var half = (long)hundredths * numerator;
        // The value is rounded to the nearest half point. For example, 1000 × 3/4: (6000+200)/400
        // = 15, times 50 = 750.
        return (int)((2L * half + denominator * 50L) / (100L * denominator) * 50L);
    }
}

/// <summary>How a piece of text would be set out.</summary>
[EditionFeature(Feature.LabelPrinting)]
internal readonly record struct TextFit(bool Fits, int PointSizeHundredths, int Lines, int LineHeightMicrometres);
