using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>The discount as words on a solid black box — the row on a promotional tag that is
/// read from a counter away.
/// </summary>
/// <remarks>
/// The box is inverse printing, centred in the column unless the row is set to the left, and
/// its text steps down in size until the box fits the column's width.
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.PrintedLabels)]
internal sealed class PromoBadgeRecipeRow : RecipeRow
{
    private const int BoxSlack = 500;
    private const int BoxPadding = 600;

    public PromoBadgeRecipeRow(int priority)
        : base(LabelLeftOutKind.PromoOff, priority)
    {
    }

    /// <summary>
    /// The badge depends only on the discount text; there are no settings to turn it off.
    /// </summary>
    public override bool IsEmpty(RecipeContext context) => !context.Has(LabelFieldKind.PromotionOff);

    /// <summary>
    /// Dropping the row loses the discount only when there is text to lose. An empty row reports
    /// nothing.
    /// </summary>
    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context) =>
        IsEmpty(context) ? Array.Empty<LabelLeftOutKind>() : new[] { LabelLeftOutKind.PromoOff };

    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        var text = context.ValueOf(LabelFieldKind.PromotionOff);
        if (text.Length == 0)
        {
            return RowPlan.Nothing;
        }

        var wanted = context.Points(RecipeTextSize.Mid, scaleThousandths);
        // The smallest the box may shrink to before the row cannot fit.
        const int minimum = 600;
        // Padding on each side, 800 either way. BoxSlack is added on top of it, so the box is
        // wider than the text by the padding plus the slack.
        const int horizontalPadding = 2 * 800;
        // The size drops in 50-hundredth (half-point) steps. If the wanted size is already below
        // the minimum, no step runs and the row cannot fit.
        for (var pt = wanted; pt >= minimum; pt -= 50)
        {
            var boxWidth = context.TextWidth(text, pt, bold: true) + horizontalPadding + BoxSlack;
            if (boxWidth > columnWidth)
            {
                continue;
            }

            var boxHeight = context.LineHeight(pt, bold: true) + BoxPadding;
            // A copy is kept so the placement closure holds the size that fitted, not the loop
            // variable.
            var fitted = pt;
            return new RowPlan
            {
                Height = boxHeight,
                Place = (x, y, _, w) =>
                {
                    var left = extra.Align == ReceiptAlignment.Left
                        ? x
                        : x + (w - boxWidth) / 2;
                    return new List<RecipeDraft>(1)
                    {
                        new()
                        {
                            Field = LabelFieldKind.PromotionOff,
                            X = left,
                            Y = y,
                            Width = boxWidth,
                            Height = boxHeight,
                            PointSizeHundredths = fitted,
                            Bold = true,
                            Alignment = ReceiptAlignment.Centre,
                            Inverse = true,
                        },
                    };
                },
            };
        }

        return RowPlan.CannotFit;
    }
}
