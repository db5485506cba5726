using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.OfflineShopPos)]
internal readonly record struct RowExtra(
    ReceiptAlignment Align,
    int MinimumBarMicrometres,
    RecipeMode Mode);

/// <summary>
/// Scratch version of a <see cref="PlacedField"/>, used while the column is
/// being assembled.
/// </summary>
[EditionFeature(Feature.OfflineShopPos)]
internal sealed class RecipeDraft
{
    public required LabelFieldKind Field { get; init; }

    public required int X { get; init; }

    public required int Y { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public int PointSizeHundredths { get; init; } = 800;

    public bool Bold { get; init; }

    public ReceiptAlignment Alignment { get; init; } = ReceiptAlignment.Left;

    public bool Inverse { get; init; }

    public bool Strike { get; init; }

    public LabelCodeType CodeType { get; init; } = LabelCodeType.Code128;

    public int ModuleDots { get; init; }

    public LabelCodeSource CodeSource { get; init; } = LabelCodeSource.Barcode;

    public string CustomText { get; init; } = string.Empty;

    public bool FillsRoom { get; init; }
}

/// <summary>
/// Which code a row uses and whether QR was wanted, used or too big.
/// </summary>
[EditionFeature(Feature.OfflineShopPos)]
internal sealed record CodeUse(
    LabelCodeChoice Choice,
    bool QrWanted,
    bool QrUsed,
    bool QrTooBig);

/// <summary>
/// One row's answer at a given width and scale: won't print, has nothing to
/// print, or prints with the chosen height and drafts.
/// </summary>
[EditionFeature(Feature.OfflineShopPos)]
internal sealed class RowPlan
{
    public static RowPlan CannotFit { get; } = new() { Status = RowStatus.CannotFit };

    public static RowPlan Nothing { get; } = new() { Status = RowStatus.NothingToPrint };

    public RowStatus Status { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// Filled in by the level allocator.
    /// </summary>
    public int Allocated { get; set; }

    public int MinimumHeight { get; init; }

    public int MaximumHeight { get; init; }

    public bool IsFlexible { get; init; }

    public CodeUse? Code { get; init; }

    /// <summary>
    /// Produces the row's drafts at the given left edge, top edge and width.
    /// </summary>
    public Func<int, int, int, int, List<RecipeDraft>> Place { get; init; } = null!;
}

/// <summary>A row the recipe can fit in the column.</summary>
[EditionFeature(Feature.OfflineShopPos)]
internal abstract class RecipeRow
{
    /// <summary>
    /// Rows at or above this priority are never dropped.
    /// </summary>
    public const int Indispensable = 80;

    protected RecipeRow(LabelLeftOutKind key, int priority)
    {
        Key = key;
        Priority = priority;
    }

    public LabelLeftOutKind Key { get; }

    public int Priority { get; }

    /// <summary>
    /// Priorities of 80 and above are kept even when the column is full.
    /// </summary>
    public bool IsDroppable => Priority < Indispensable;

    public virtual bool IsCode => false;

    public abstract RowPlan Plan(
        RecipeContext context,
        int columnWidth,
        int scaleThousandths,
        RowExtra extra);

    public abstract bool IsEmpty(RecipeContext context);

    public abstract IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context);

    /// <summary>
    /// Concessions the row is willing to make before being dropped
    /// outright.
    /// </summary>
    public virtual int Rungs(RecipeContext context) => 0;

    public virtual RecipeRow Degraded(int rung) => this;

    /// <summary>
    /// What the row gives up when it is degraded, for display.
    /// </summary>
    public virtual IReadOnlyList<LabelLeftOutKind> ForgoneWhenDegraded(
        RecipeContext context) => Array.Empty<LabelLeftOutKind>();
}

/// <summary>
/// One or more lines of a single printable value, sized from a
/// <see cref="RecipeTextSize"/>.
/// </summary>
[EditionFeature(Feature.OfflineShopPos)]
internal sealed class TextRecipeRow(
        LabelLeftOutKind key,
        int priority,
        RecipeTextSize size,
        LabelFieldKind[] sources,
        bool bold = false,
        int lines = 1,
        int multiplierPermille = 1000,
        bool centred = false)
    : RecipeRow(key, priority)
{
    /// <summary>Line count meaning the context's maximum number of name lines.</summary>
    public const int NameLines = -1;

    public override bool IsEmpty(RecipeContext context) =>
        !sources.Any(context.Has);

    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context) =>
        IsEmpty(context) ? [] : [Key];

    public override RowPlan Plan(
        RecipeContext context,
        int columnWidth,
        int scaleThousandths,
        RowExtra extra)
    {
        // The row's multiplier scales the context scale in thousandths. For example, a scale of
        // 1000 with a multiplier of 1200 asks for size at 1200.
        var point = context.Points(size, scaleThousandths * multiplierPermille / 1000);
        // NameLines defers the line count to the context, so the name can wrap as far as the shop
        // allows.
        var maximumLines = lines == NameLines ? context.MaximumNameLines : lines;

        var any = false;
        foreach (var source in sources)
        {
            var value = context.ValueOf(source);
            if (value.Length == 0)
            {
                continue;
            }

            any = true;
            for (var count = 1; count <= maximumLines; count++)
            {
                var last = count == maximumLines;
                // Every line but the last keeps its text at least 80% of the row's point size, so
                // a value only shrinks hard once it has all its lines. Only the last attempt may
                // drop to the 600 floor.
                var floor = last ? 600 : Math.Max(600, RecipeContext.HalfPoints(point, 8, 10));
                var fit = context.Fit(value, columnWidth, count * context.LineHeight(point, bold), point, bold, floor);
                // An attempt whose wrapped text needs more lines than this attempt allows is
                // skipped, so the row takes the fewest lines that fit.
                if (!fit.Fits || fit.Lines > count)
                {
                    continue;
                }

                // Copied into locals so the delegate keeps this attempt's values.
                var height = fit.Lines * fit.LineHeightMicrometres;
                var field = source;
                var pt = fit.PointSizeHundredths;
                var heavy = bold;
                var align = centred ? ReceiptAlignment.Centre : extra.Align;
                // Only a custom line carries its own text in the draft. Other fields are looked up
                // by kind when printed.
                var typed = field == LabelFieldKind.CustomLine ? value : string.Empty;

                return new RowPlan
                {
                    Height = height,
                    Place = (x, y, _, w) => [
                        new RecipeDraft
                        {
                            Field = field,
                            X = x,
                            Y = y,
                            Width = w,
                            Height = height,
                            PointSizeHundredths = pt,
                            Bold = heavy,
                            Alignment = align,
                            CustomText = typed,
                        },
                    ],
                };
            }
        }

        // CannotFit when some source had a value but no line count fitted it; Nothing when every
        // source was empty. Only the first non-empty source that fits is printed, and later
        // sources are tried only if earlier ones could not fit.
        return any ? RowPlan.CannotFit : RowPlan.Nothing;
    }
}

/// <summary>A caption key and the field whose value follows it.</summary>
[EditionFeature(Feature.OfflineShopPos)]
internal readonly record struct PairItem(LabelLeftOutKind Key, LabelFieldKind Field);

/// <summary>
/// Several values first side by side with their captions and, if they do
/// not fit the column width, each pair stacked on its own line.
/// </summary>
[EditionFeature(Feature.OfflineShopPos)]
internal sealed class PairsRecipeRow : RecipeRow
{
    /// <summary>
    /// Between a pair's caption and its own value, on the same line.
    /// </summary>
    private const int CaptionGap = 900;

    /// <summary>
    /// Spare width added after each value.
    /// </summary>
    private const int ValueSlack = 500;

    private const int CaptionSlack = 400;

    /// <summary>
    /// Between one pair and the next on the same line.
    /// </summary>
    private const int PairGap = 2500;

    private readonly PairItem[] items;
    private readonly RecipeTextSize size;

    private readonly int multiplierPermille;
    private readonly int valueMultiplierPermille;

    public PairsRecipeRow(
        LabelLeftOutKind key,
        int priority,
        RecipeTextSize size,
        PairItem[] items,
        int multiplierPermille = 1000,
        int valueMultiplierPermille = 0)
        : base(key, priority)
    {
        this.items = items;
        this.size = size;
        this.multiplierPermille = multiplierPermille;
        this.valueMultiplierPermille = valueMultiplierPermille;
    }

    public override bool IsEmpty(RecipeContext context) =>
        !items.Any(item => context.Has(item.Field));

    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context) =>
        [.. items.Where(item => context.Has(item.Field)).Select(item => item.Key)];

    public override RowPlan Plan(
        RecipeContext context,
        int columnWidth,
        int scaleThousandths,
        RowExtra extra)
    {
        // Only pairs with a value are measured and placed, so missing fields leave no caption
        // behind.
        var present = items.Where(item => context.Has(item.Field)).ToArray();
        if (present.Length == 0)
        {
            return RowPlan.Nothing;
        }

        var captionPoint = context.Points(size, scaleThousandths * multiplierPermille / 1000);
        // A positive value multiplier sizes the values apart from the captions, kept between 600
        // and 4000, and also makes them bold. Zero leaves the values at caption size and regular
        // weight.
        var valuePoint = valueMultiplierPermille > 0
            ? Math.Clamp(RecipeContext.HalfPoints(captionPoint, valueMultiplierPermille, 1000), 600, 4000)
            : captionPoint;
        // Bold values follow from a separate value size, since nothing else sets this flag.
        var heavy = valueMultiplierPermille > 0;

        Measured[] Measure(int pt, int ptv) =>
            present.Select(item => new Measured(
                    item,
                    context.Caption(item.Key),
                    context.TextWidth(context.Caption(item.Key), pt, false),
                    context.TextWidth(context.ValueOf(item.Field), ptv, heavy)))
                .ToArray();

        // SIDE by side
        foreach (var percent in new[] { 100, 95, 90, 85 })
        {
            var pt = Math.Max(600, RecipeContext.HalfPoints(captionPoint, percent, 100));
            var ptv = Math.Max(600, RecipeContext.HalfPoints(valuePoint, percent, 100));
            var measured = Measure(pt, ptv);
            // Total width of every caption, gap, value and slack, plus one PairGap between each
            // neighbouring pair. For example, two pairs with captions of 3000 and values of 5000
            // give 2 × (3000 + 900 + 5000 + 500) + 2500 = 21300.
            var inline = measured.Sum(m => m.CaptionWidth + CaptionGap + m.ValueWidth + ValueSlack)
                         + PairGap * (measured.Length - 1);
            if (inline > columnWidth)
            {
                continue;
            }

            // The line height comes from the bold value size, so captions, which are never larger
            // here, fit on the same line.
            var height = context.LineHeight(ptv, true);
            return new RowPlan
            {
                Height = height,
                Place = (x, y, _, w) =>
                {
                    var drafts = new List<RecipeDraft>();
                    // Any alignment other than Left centres the whole run of pairs in the column
                    // width passed to Place, not the one measured.
                    var origin = extra.Align == ReceiptAlignment.Left ? x : x + (w - inline) / 2;
                    foreach (var m in measured)
                    {
                        AddPair(context, drafts, m, origin, y, height, pt, ptv, heavy);
                        // Advances by the same amounts summed into the inline width, so the
                        // centred origin and the placed pairs agree.
                        origin += m.CaptionWidth + CaptionGap + m.ValueWidth + ValueSlack + PairGap;
                    }
                    return drafts;
                },
            };
        }

        // EACH UNDER THE OTHER
        var finalPoint = Math.Max(600, RecipeContext.HalfPoints(captionPoint, 90, 100));
        var finalValuePoint = Math.Max(600, RecipeContext.HalfPoints(valuePoint, 90, 100));
        var stacked = Measure(finalPoint, finalValuePoint);

        // Each pair must fit on its own line. If one pair is too wide, every pair drops to the 600
        // floor together, keeping the stack uniform.
        if (stacked.Any(m => m.CaptionWidth + CaptionGap + m.ValueWidth + ValueSlack > columnWidth))
        {
            finalPoint = 600;
            finalValuePoint = 600;
            stacked = Measure(finalPoint, finalValuePoint);

            if (stacked.Any(m => m.CaptionWidth + CaptionGap + m.ValueWidth + ValueSlack > columnWidth))
            {
                // Even the floor size is too wide for some pair, so the row can't print at this
                // width.
                return RowPlan.CannotFit;
            }
        }

        var lineHeight = context.LineHeight(finalValuePoint, true);
        return new RowPlan
        {
            Height = lineHeight * stacked.Length,
            Place = (x, y, _, w) =>
            {
                var local = new List<RecipeDraft>();
                for (var row = 0; row < stacked.Length; row++)
                {
                    var m = stacked[row];
                    var width = m.CaptionWidth + CaptionGap + m.ValueWidth + ValueSlack;
                    var origin = extra.Align == ReceiptAlignment.Left ? x : x + (w - width) / 2;
                    AddPair(context, local, m, origin, y + row * lineHeight, lineHeight, finalPoint, finalValuePoint, heavy);
                }
                return local;
            },
        };
    }

    private static void AddPair(
        RecipeContext context,
        List<RecipeDraft> drafts,
        Measured m,
        int x,
        int y,
        int height,
        int pt,
        int ptv,
        bool heavy)
    {
        // Sat on the value's baseline rather than its top edge.
        var captionY = y + context.Ascent(ptv, true) - context.Ascent(pt, false);
        drafts.Add(new RecipeDraft
        {
            Field = LabelFieldKind.CustomLine,
            X = x,
            Y = captionY,
            Width = m.CaptionWidth + CaptionSlack,
            Height = context.LineHeight(pt, false),
            PointSizeHundredths = pt,
            CustomText = m.Caption,
        });
        drafts.Add(new RecipeDraft
        {
            Field = m.Item.Field,
            X = x + m.CaptionWidth + CaptionGap,
            Y = y,
            Width = m.ValueWidth + ValueSlack,
            Height = height,
            PointSizeHundredths = ptv,
            Bold = heavy,
        });
    }

    private readonly record struct Measured(
        PairItem Item,
        string Caption,
        int CaptionWidth,
        int ValueWidth);
}
