using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// One label drawn from a recipe: the placed drafts, the scale they were
/// drawn at, the recipe mode and how the code was used.
/// </summary>
[EditionFeature(Feature.Printing)]
internal sealed record RecipeLayout(
    List<RecipeDraft> Elements,
    int ScaleThousandths,
    RecipeMode Mode,
    CodeUse Code);

/// <summary>A row that carries a code: it is never empty, and it carries
/// its own kind.</summary>
[EditionFeature(Feature.Printing)]
internal abstract class CodeRecipeRow : RecipeRow
{
    public override bool IsCode => true;

    /// <summary>
    /// Code rows always report content, so an empty value surfaces as a failed width or fit, not as
    /// a skipped row.
    /// </summary>
    public override bool IsEmpty(RecipeContext context) => false;

    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context)
        => new[] { this.Key };

    /// <summary>What this code needs across at <paramref name="availableWidth"/>,
    /// or no width at all when the code cannot be put there.</summary>
    public abstract int? NeedWidth(RecipeContext context, int availableWidth);

    protected CodeRecipeRow(LabelLeftOutKind key, int priority) : base(key, priority) { }
}

[EditionFeature(Feature.Printing)]
internal sealed class BarcodeRecipeRow : CodeRecipeRow
{
    // the gap between the barcode and the code that rides beside it
    private const int QrGap = 1500;

    private readonly int capPermille;
    private readonly int capMaximum;

    public BarcodeRecipeRow(int priority, int capPermille = 420, int capMaximum = 22_000)
        : base(LabelLeftOutKind.Barcode, priority)
    {
        this.capPermille = capPermille;
        this.capMaximum = capMaximum;
    }

    public override int? NeedWidth(RecipeContext context, int availableWidth)
    {
        Needed? first = Need(context, availableWidth);
        // Null means the barcode cannot be placed at this width, with or without the QR beside it.
        return first is { } f ? f.Width : null;
    }

    /// <summary>
    /// The barcode across the column, with the QR riding on its right when both fit: the bars keep
    /// the recipe's minimum length and may grow to the row's share of the inner height, never past
    /// its cap; the digits under the bars take one line of the draft's size.
    /// </summary>
    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        // No symbol carries the value at this width, so the row, and with it the layout, does not fit.
        if (Need(context, columnWidth) is not { } need)
        {
            return RowPlan.CannotFit;
        }

        const int digitsPoint = 800;
        int digits = digitsPoint * LabelCanvas.MicrometresPerInch / 7200;
        int least = extra.MinimumBarMicrometres + digits;
        int most = Math.Max(least, Math.Min(this.capMaximum, (int)(context.InnerHeight * (long)this.capPermille / 1000)));

        QrSecond? second = SecondQr(context);
        LabelCodeChoice choice = need.Choice;
        bool withQr = need.WithQr && second is { } beside && beside.Side <= most;
        // A QR that would stand taller than the row may grow is left out, and the barcode takes the
        // whole width alone.
        bool tooBig = need.WithQr && !withQr;
        if (tooBig)
        {
            string code = context.CodeValue(context.Input.Choices.BarcodeValue);
            if (LabelCodes.Choose(code, LabelCodeType.Auto, columnWidth, context.Dpi) is not { Fit.Fits: true } alone)
            {
                return RowPlan.CannotFit;
            }

            choice = alone;
        }

        int side = withQr ? second!.Value.Side : 0;
        int qrDots = withQr ? second!.Value.ModuleDots : 0;
        int height = Math.Max(least, side);
        LabelCodeSource source = context.Input.Choices.BarcodeValue == LabelCodeValue.Sku
            ? LabelCodeSource.Sku
            : LabelCodeSource.Barcode;

        return new RowPlan
        {
            Height = height,
            MinimumHeight = height,
            MaximumHeight = Math.Max(height, most),
            IsFlexible = true,
            Code = new CodeUse(choice, second is not null, withQr, tooBig),
            Place = (x, y, allocated, width) =>
            {
                int barsWidth = withQr ? width - side - QrGap : width;
                var drafts = new List<RecipeDraft>
                {
                    new()
                    {
                        Field = LabelFieldKind.Barcode,
                        X = x,
                        Y = y,
                        Width = barsWidth,
                        Height = allocated,
                        PointSizeHundredths = digitsPoint,
                        Alignment = extra.Align,
                        CodeType = choice.Type,
                        CodeSource = source,
                        ModuleDots = choice.Fit.ModuleDots,
                    },
                };
                if (withQr)
                {
                    // The QR sits at the column's right edge, centred on the row's height.
                    drafts.Add(QrDraft(context, x + width - side, y + (allocated - side) / 2, side, side, qrDots, false));
                }

                return drafts;
            },
        };
    }

    /// <summary>The QR on the right-hand recipes draws the SAME value the
    /// row beside it does, and nothing else; it is never allowed to decide
    /// what width "needs".</summary>
    internal static RecipeDraft QrDraft(
        RecipeContext context, int x, int y, int width, int height, int moduleDots, bool fills)
    {
        LabelChoices choices = context.Input.Choices;
        LabelCodeSource codeSource;
        switch (choices.QrValue)
        {
            case LabelCodeValue.Sku: codeSource = LabelCodeSource.Sku; break;
            case LabelCodeValue.Text: codeSource = LabelCodeSource.Text; break;
            // Any other QR value, including one added later, falls back to drawing the barcode's
            // value.
            default: codeSource = LabelCodeSource.Barcode; break;
        }

        return new RecipeDraft
        {
            Field = LabelFieldKind.Qr,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Alignment = ReceiptAlignment.Left,
            CodeSource = codeSource,
            CodeType = LabelCodeType.Qr,
            CustomText = choices.QrValue == LabelCodeValue.Text ? context.QrValue() : string.Empty,
            ModuleDots = moduleDots,
            FillsRoom = fills,
        };
    }

    private readonly record struct QrSecond(int Side, int ModuleDots);

    private static QrSecond? SecondQr(RecipeContext context)
    {
        // With the QR off, the barcode is sized alone and keeps the whole width.
        if (!context.Input.Choices.QrOn)
        {
            return null;
        }

        QrMatrix? matrix = context.Matrix(context.QrValue());
        // An unbuildable QR matrix is treated like QR off, and the barcode is still tried alone.
        if (matrix is null)
        {
            return null;
        }

        BarcodeFit fit = LabelCodes.QrFit(matrix, context.Dpi, 0);
        return new QrSecond(fit.RequiredMicrometres, fit.ModuleDots);
    }

    /// <summary>What this row needs across to take its code at all - the
    /// barcode, and the QR riding beside it when the picture allows.</summary>
    private readonly record struct Needed(int Width, bool WithQr, LabelCodeChoice Choice);

    private static Needed? Need(RecipeContext context, int availableWidth)
    {
        string code = context.CodeValue(context.Input.Choices.BarcodeValue);
        // An empty barcode value gives no width at all, even when a QR alone could be drawn.
        if (code.Length == 0)
        {
            return null;
        }

        // the QR is the SECONDARY element on the recipes that have a
        // right-hand column, and the barcode keeps the column's width
        // either way. Asking what width the barcode NEEDS therefore
        // means asking what is left of the column once the QR has had
        // its share.
        QrSecond? second = SecondQr(context);
        if (second is { } s)
        {
            // For example, a 40000 µm width with a 12000 µm QR leaves 40000 - 12000 - 1500 = 26500
            // µm to try the barcode in.
            LabelCodeChoice? more = LabelCodes.Choose(code, LabelCodeType.Auto, availableWidth - s.Side - QrGap, context.Dpi);
            if (more is { Fit.Fits: true } coupled)
            {
                // The reported need adds the gap and the QR back, so it compares against the same
                // full width that was passed in.
                return new Needed(coupled.Fit.RequiredMicrometres + QrGap + s.Side, true, coupled);
            }
        }

        // When the pair does not fit, the barcode is retried alone at the full width before giving
        // up.
        LabelCodeChoice? choice = LabelCodes.Choose(code, LabelCodeType.Auto, availableWidth, context.Dpi);
        return choice is null || !choice.Fit.Fits
            ? null
            : new Needed(choice.Fit.RequiredMicrometres, false, choice);
    }
}

/// <summary>A row whose main content is the QR code.</summary>
[EditionFeature(Feature.Printing)]
internal sealed class QrMainRecipeRow : CodeRecipeRow
{
    public QrMainRecipeRow(int priority) : base(LabelLeftOutKind.Qr, priority) { }

    public static QrMatrix? Symbol(RecipeContext context)
        => context.Matrix(context.QrValue());

    /// <summary>The best square this block can take, and the square below
    /// which its modules stop being readable - three dots is the smallest
    /// that shows a module at all.</summary>
    public static (int Dots, int Side)? Side(RecipeContext context, QrMatrix matrix, int width, int height)
    {
        // The 8 extra modules are 4 of quiet zone on each side. A 21-module symbol therefore needs
        // 29 modules across.
        int wanted = matrix.Size + 8;
        int dots = context.DotsWithin(Math.Min(width, height));
        // the code gets what it needs at the largest modules, capped at
        // 10 dots a module, and whatever is left belongs to the title.
        int cap = Math.Min(10, dots / wanted);
        // For example, 200 dots across 29 modules gives 6 dots a module, so the side is 174 dots.
        // Below 87 dots the cap drops under 3 and the result is null.
        return cap >= 3 ? (cap, LabelCanvas.Micrometres(cap * wanted, context.Dpi)) : null;
    }

    /// <summary>
    /// This is the same 3-dot floor that Side enforces, so a flexible row never shrinks below a
    /// readable symbol.
    /// </summary>
    public static int Least(RecipeContext context, QrMatrix matrix)
        => LabelCanvas.Micrometres((3 * (matrix.Size + 8)), context.Dpi);

    public override int? NeedWidth(RecipeContext context, int availableWidth)
    {
        // the space a FLEXIBLE row gets is whatever the page refuses to
        // spend - a page that leaves the whole column empty must not read
        // as "the QR will not fit". Ask only up to 60% of the picture's
        // width.
        QrMatrix? matrix = Symbol(context);
        if (matrix is null)
        {
            return null;
        }

        // For example, an inner width of 50000 µm limits the QR to 30000 µm. The 64-bit multiply
        // keeps width × 60 from overflowing int.
        var side = Side(context, matrix, Math.Min(availableWidth, (int)(context.InnerWidth * 60L / 100)), context.InnerHeight);
        return side is { } s ? s.Side : null;
    }

    public override RowPlan? Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        QrMatrix? matrix = Symbol(context);
        if (matrix is null)
        {
            return RowPlan.CannotFit;
        }

        bool split = extra.Mode == RecipeMode.Split;

        // Outside split mode the QR may take at most 62% of the inner height, leaving the rest for
        // the title.
        var big = Side(context, matrix, columnWidth, split ? context.InnerHeight : (int)(context.InnerHeight * 62L / 100));
        if (big is null)
        {
            return RowPlan.CannotFit;
        }

        // In split mode the row is fixed at the big square. Otherwise it starts at the readable
        // minimum and may grow to the big square.
        int quietSide = Least(context, matrix);

        return new RowPlan
        {
            Height = split ? big.Value.Side : quietSide,
            MinimumHeight = split ? big.Value.Side : quietSide,
            MaximumHeight = big.Value.Side,
            IsFlexible = !split,
            Place = (x, y, allocated, w) =>
            {
                // The row is resized to the room actually allotted. If that room is too small, the
                // smallest readable square is used instead.
                var side = Side(context, matrix, w, allocated) ?? (3, quietSide);
                // Centring by integer halving can leave the extra micrometre on the right or
                // bottom edge.
                int left = x + (w - side.Side) / 2;
                int top = y + (allocated - side.Side) / 2;

                System.Collections.Generic.List<RecipeDraft> drafts = new System.Collections.Generic.List<RecipeDraft>();
                drafts.Add(BarcodeRecipeRow.QrDraft(context, left, top, side.Side, side.Side, side.Dots, true));
                return drafts;
            },
        };
    }
}
