/*
 * Builds one label row pairing a struck MRP, with its caption, against a bold selling price,
 * returned as a RowPlan whose Height is settled while planning and whose Place callback later
 * turns a position and width into drafts. Plan measures every text with the context before
 * committing, first side by side at shrinking sizes, then once stacked at a fixed size. In both
 * layouts the MRP size comes from the price size through HalfPoints at a 1/2 ratio, floored at
 * 600, while the price is floored at 700.
 */
namespace TalroVia.Application.Printing;

using TalroVia.Core.Editions;

/// <summary>
/// The Sport-shop price block: selling price dominant on the right, MRP struck beside it with its caption.
/// Degrades by point size down to the point floor, then stacks to two lines, then does not fit. With no selling
/// price nothing is drawn; with no MRP the price is drawn alone.
/// </summary>
[EditionFeature(Feature.GarmentLabelDesign)]
internal sealed class DuoRecipeRow : RecipeRow
{
    /// <summary>
    /// Spacing and slack in the same units as columnWidth; the slacks widen the drafted boxes
    /// beyond the measured text, so the fit checks below must include them too.
    /// </summary>
    private const int CaptionGap = 900;
    private const int ValueSlack = 500;
    private const int CaptionSlack = 400;
    private const int PriceSlack = 600;
    private const int PriceGap = 2500;

    public DuoRecipeRow(int priority) : base(LabelLeftOutKind.Mrp, priority)
    {
    }

    /// <summary>A price pair whose price is missing counts as empty.</summary>
    public override bool IsEmpty(RecipeContext context) => !context.Has(LabelFieldKind.SellingPrice);

    /// <summary>The row carries the MRP only when there is one.</summary>
    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context) =>
        context.Has(LabelFieldKind.MaximumRetailPrice) ? [LabelLeftOutKind.Mrp] : [];

    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        var mrp = context.ValueOf(LabelFieldKind.MaximumRetailPrice);
        var selling = context.ValueOf(LabelFieldKind.SellingPrice);
        if (selling.Length == 0)
        {
            return RowPlan.Nothing;
        }

        // Without an MRP the row hands off to a plain Hero text row of the Price kind, so that
        // row's own fitting decides the outcome.
        if (mrp.Length == 0)
        {
            return new TextRecipeRow(LabelLeftOutKind.Price, Priority, RecipeTextSize.Hero,
                [LabelFieldKind.SellingPrice], bold: true).Plan(context, columnWidth, scaleThousandths, extra);
        }

        var heroStart = context.Points(RecipeTextSize.Hero, scaleThousandths);
        var caption = context.Caption(LabelLeftOutKind.Mrp);

        // Step is a percentage of the Hero start size, tried as 100, 95 and so on down to 70,
        // seven attempts; for example a start of 2000 at step 85 gives HalfPoints(2000, 85, 100)
        // for the price.
        for (var step = 100; step >= 70; step -= 5)
        {
            var heroPt = Math.Max(700, RecipeContext.HalfPoints(heroStart, step, 100));
            var mrpPt = Math.Max(600, RecipeContext.HalfPoints(heroPt, 1, 2));
            var priceWidth = context.TextWidth(selling, heroPt, bold: true) + PriceSlack;
            var captionWidth = context.TextWidth(caption, mrpPt, bold: false);
            var mrpWidth = context.TextWidth(mrp, mrpPt, bold: false);
            var pairWidth = captionWidth + CaptionGap + mrpWidth + ValueSlack;
            // The whole line must hold the price, the gap between them and the caption-plus-MRP
            // pair; if it does not, the next smaller step is tried.
            if (priceWidth + PriceGap + pairWidth > columnWidth)
            {
                continue;
            }

            // Only the price line sets the height, because the smaller MRP is drawn inside it.
            var height = context.LineHeight(heroPt, bold: true);
            return new RowPlan
            {
                Height = height,
                Place = (x, y, _, width) =>
                {
                    // The MRP box top is placed so that its ascent ends on the price baseline:
                    // with a price ascent of 1500 and an MRP ascent of 750 the MRP top sits 750
                    // below y, and both texts share one baseline.
                    var priceBaseline = y + context.Ascent(heroPt, bold: true);
                    var mrpBaseline = priceBaseline - context.Ascent(mrpPt, bold: false);
                    var mrpHeight = context.LineHeight(mrpPt, bold: false);
                    return
                    [
                        Caption(caption, x, mrpBaseline, captionWidth + CaptionSlack, mrpHeight, mrpPt),
                        new RecipeDraft
                        {
                            Field = LabelFieldKind.MaximumRetailPrice,
                            X = x + captionWidth + CaptionGap, Y = mrpBaseline,
                            Width = mrpWidth + ValueSlack, Height = mrpHeight,
                            PointSizeHundredths = mrpPt, Strike = true,
                        },
                        new RecipeDraft
                        {
                            Field = LabelFieldKind.SellingPrice,
                            X = x + width - priceWidth, Y = y,
                            Width = priceWidth, Height = height,
                            PointSizeHundredths = heroPt, Bold = true, Alignment = ReceiptAlignment.Right,
                        },
                    ];
                },
            };
        }

        // When no size fits side by side the row stacks: MRP over the price, each on its own line.
        var stackedPrice = Math.Max(700, RecipeContext.HalfPoints(heroStart, 85, 100));
        var stackedMrp = Math.Max(600, RecipeContext.HalfPoints(stackedPrice, 1, 2));
        var stackedCaptionWidth = context.TextWidth(caption, stackedMrp, bold: false);
        var stackedMrpWidth = context.TextWidth(mrp, stackedMrp, bold: false);
        var stackedPriceWidth = context.TextWidth(selling, stackedPrice, bold: true) + PriceSlack;
        // Each stacked line is checked on its own against the column, since the two lines no
        // longer share the width.
        if (stackedCaptionWidth + CaptionGap + stackedMrpWidth + ValueSlack > columnWidth
            || stackedPriceWidth > columnWidth)
        {
            // Even stacked at 85 percent the texts do not fit, and the caller receives CannotFit.
            return RowPlan.CannotFit;
        }

        var mrpLine = context.LineHeight(stackedMrp, bold: false);
        var priceLine = context.LineHeight(stackedPrice, bold: true);
        // Stacked height is the MRP line plus the price line, with no gap between them.
        return new RowPlan
        {
            Height = mrpLine + priceLine,
            Place = (x, y, _, width) =>
            {
                var pairWidth = stackedCaptionWidth + CaptionGap + stackedMrpWidth + ValueSlack;
                // The pair is centred unless the row asks for left alignment; with a width of
                // 40000 and a pair of 20000, pairX is x + 10000, and the price line below follows
                // the same choice.
                var pairX = extra.Align == ReceiptAlignment.Left ? x : x + ((width - pairWidth) / 2);
                return
                [
                    Caption(caption, pairX, y, stackedCaptionWidth + CaptionSlack, mrpLine, stackedMrp),
                    new RecipeDraft
                    {
                        Field = LabelFieldKind.MaximumRetailPrice,
                        X = pairX + stackedCaptionWidth + CaptionGap, Y = y,
                        Width = stackedMrpWidth + ValueSlack, Height = mrpLine,
                        PointSizeHundredths = stackedMrp, Strike = true,
                    },
                    new RecipeDraft
                    {
                        Field = LabelFieldKind.SellingPrice,
                        X = x, Y = y + mrpLine, Width = width, Height = priceLine,
                        PointSizeHundredths = stackedPrice, Bold = true,
                        Alignment = extra.Align == ReceiptAlignment.Left ? ReceiptAlignment.Left : ReceiptAlignment.Centre,
                    },
                ];
            },
        };
    }

    /// <summary>The MRP caption as an inline text run, so the editor keeps it in the row's column.</summary>
    private static RecipeDraft Caption(string text, int x, int y, int width, int height, int pt) => new()
    {
        Field = LabelFieldKind.CustomLine, X = x, Y = y, Width = width, Height = height,
        PointSizeHundredths = pt, CustomText = text,
    };
}
