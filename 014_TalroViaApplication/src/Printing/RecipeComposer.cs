using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Turns a recipe's things into marks on the page.
/// Decides whether everything fits: the biggest size the label takes, and whether the things at
/// that size fit side by side or one above the other.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
internal static class RecipeComposer
{
    /// <summary>
    /// The smallest scale the search tries, in thousandths.
    /// </summary>
    private const int LowestScale = 500;

    /// <summary>
    /// A layout at or above this scale, in thousandths, is taken at once;
    /// below it the remaining modes and bar lengths are still tried.
    /// </summary>
    private const int GoodScale = 700;

    /// <summary>
    /// How many times the search halves the range between the smallest and the biggest scale.
    /// </summary>
    private const int Halvings = 10;

    /// <summary>
    /// Tries each mode in turn, first with the longer bars and then with the shorter ones, and takes
    /// the first layout that reaches a good scale; otherwise the biggest layout found.
    /// </summary>
    public static RecipeLayout Solve(RecipeContext context, IReadOnlyList<RecipeRow> rows, RecipeSpec spec)
    {
        // Whether any row is a code decides if a side-by-side layout is worth trying at all. With
        // no code, or when stacking is forced, only Stack is tried.
        var hasCode = rows.Any(row => row.IsCode);
        // The order of the modes matters: Solve returns the first layout that reaches GoodScale. A
        // QR label tries both modes, putting Split first only when the page is wide enough. A
        // barcode label tries Split only when the page is wide enough.
        RecipeMode[] modes =
            spec.AlwaysStack || !hasCode
                ? [RecipeMode.Stack]
                : spec.Info.IsQrFormat
                    ? context.IsWideEnoughForQrBeside ? [RecipeMode.Split, RecipeMode.Stack] : [RecipeMode.Stack, RecipeMode.Split]
                    : context.IsWideEnoughForSplit ? [RecipeMode.Split, RecipeMode.Stack] : [RecipeMode.Stack];

        // For a square the choice is not which way round but how big a square:
        // one pass measures the biggest that each way of laying the rows out can manage,
        // and takes the bigger.
        if (spec.Info.IsQrFormat)
        {
            // ToList runs every mode's search before sorting. The winner is the layout with the
            // widest QR element, with ties going to the larger scale. Null results from SolveMode
            // are dropped first.
            return modes
                .Select(mode => SolveMode(context, rows, mode))
                .OfType<RecipeLayout>()
                .ToList()
                .OrderByDescending(layout => layout.Elements.FirstOrDefault(e => e.Field == LabelFieldKind.Qr)?.Width ?? 0)
                .ThenByDescending(layout => layout.ScaleThousandths)
                .FirstOrDefault();
        }

        // Holds the best layout found so far, returned when no attempt reaches GoodScale.
        RecipeLayout? fallback = null;

        foreach (var mode in modes)
        {
            // Bar lengths in micrometres: 8000 is tried first, and 5000 only if the longer bars
            // give no good layout in this mode.
            foreach (var minimumBars in new[] { 8000, 5000 })
            {
                // The search assumes that a fit at one scale implies a fit at every smaller scale.
                // Bisect depends on that.
                var scale = Bisect(s => Attempt(context, rows, mode, s, minimumBars) is not null,
                    LowestScale, context.MaximumScaleThousandths);

                // Nothing fits even at LowestScale, so the next bar length or mode is tried.
                if (scale is null)
                {
                    continue;
                }

                // Bisect only reports a scale, so the layout is rebuilt at that scale.
                var layout = Attempt(context, rows, mode, scale.Value, minimumBars)!;

                // The fallback is replaced only while it is below GoodScale and the new scale is
                // larger. In practice that means the largest scale seen wins.
                if (fallback is null || (scale.Value > fallback.ScaleThousandths && fallback.ScaleThousandths < GoodScale))
                {
                    fallback = layout;
                }

                if (scale.Value >= GoodScale)
                {
                    return layout;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// For one way of laying the rows out, how big can the type go?
    /// </summary>
    private static RecipeLayout? SolveMode(RecipeContext context, IReadOnlyList<RecipeRow> rows, RecipeMode mode)
    {
        // Square labels always use the longer 8000 bar length; the shorter bars are never tried
        // here.
        var scale = Bisect(s => Attempt(context, rows, mode, s, 8000) is not null,
            LowestScale, context.MaximumScaleThousandths);
        return scale is null ? null : Attempt(context, rows, mode, scale.Value, 8000);
    }

    /// <summary>
    /// The biggest scale that "fits" accepts, found within a fixed number of halvings.
    /// </summary>
    private static int? Bisect(Func<int, bool> fits, int low, int high)
    {
        // Precondition for the loop: low must fit. If it doesn't, there is no answer at all.
        if (!fits(low))
        {
            return null;
        }

        // If the top of the range fits, there is nothing to search.
        if (fits(high))
        {
            return high;
        }

        // Invariant: fits(low) is true and fits(high) is false. Ten halvings narrow the range to
        // about a thousandth of its width. For example, 500 to 1920 ends within about 2
        // thousandths of the true limit.
        for (var i = 0; i < RecipeComposer.Halvings; i++)
        {
            // low and high stay far below int.MaxValue here, so the sum cannot overflow.
            var midpoint = (low + high) / 2;

            if (fits(midpoint))
            {
                low = midpoint;
            }
            else
            {
                high = midpoint;
            }
        }

        // Returns the last scale known to fit, never a scale above the true limit.
        return low;
    }

    /// <summary>
    /// One way of laying the rows out, at one size: every mark, or nothing.
    /// </summary>
    private static RecipeLayout? Attempt(RecipeContext context, IReadOnlyList<RecipeRow> rows, RecipeMode mode, int scale, int minimumBars)
    {
        // The space between the text and the code is the padding, but never less than 2000
        // micrometres.
        var separation = Math.Max(2000, context.Pad);
        List<(int X, int Width, IReadOnlyList<RecipeRow> Rows, ReceiptAlignment Alignment)> areas;

        if (mode == RecipeMode.Stack)
        {
            areas = [(context.X0, context.InnerWidth, rows, ReceiptAlignment.Centre)];
        }
        else
        {
            // Splitting needs at least one code row and at least one text row. Without both, this
            // mode gives nothing.
            var codes = rows.Where(r => r.IsCode).ToList();
            var prose = rows.Where(r => !r.IsCode).ToList();

            if (codes.Count == 0 || prose.Count == 0)
            {
                return null;
            }

            // Only the first code row is measured. It is offered all the width that remains after
            // 20000 for the text and the separation.
            var codeWidth = ((CodeRecipeRow)codes[0]).NeedWidth(context, context.InnerWidth - 20000 - separation);
            if (codeWidth is null)
            {
                return null;
            }

            var proseWidth = context.InnerWidth - codeWidth.Value - separation;
            // Text narrower than 20000 micrometres is not worth setting beside a code.
            if (proseWidth < 20000)
            {
                return null;
            }

            areas =
            [
                (context.X0, proseWidth, prose, ReceiptAlignment.Left),
                (context.X0 + proseWidth + separation, codeWidth.Value, codes, ReceiptAlignment.Centre),
            ];
        }

        var drafts = new List<RecipeDraft>();
        CodeUse? code = null;

        foreach (var (areaLeft, areaWidth, areaRows, alignment) in areas)
        {
            var plans = new List<(RecipeRow Row, RowPlan Plan)>();
            var need = 0;

            foreach (var row in areaRows)
            {
                // Every row is planned against its own area's width, alignment and bar length. A
                // single row that cannot fit rejects the whole layout.
                var plan = row.Plan(context, areaWidth, scale, new RowExtra(alignment, minimumBars, mode));
                if (plan.Status == RowStatus.CannotFit)
                {
                    return null;
                }

                if (plan.Status == RowStatus.NothingToPrint)
                {
                    continue;
                }

                plans.Add((row, plan));
                need += plan.Height;
            }

            // Gaps go only between printed rows. For example, three rows need two gaps.
            need += context.Gap * Math.Max(0, plans.Count - 1);

            // Rows that together overflow the height reject this scale, which tells Bisect to go
            // lower.
            if (need > context.InnerHeight)
            {
                return null;
            }

            // What is left over goes to the rows whose height can rise, each rising no further than its own maximum;
            // whatever remains after that centres the rows vertically.
            var left = context.InnerHeight - need;

            // Extra height is handed out in row order, so earlier flexible rows can take all of
            // it.
            foreach (var (_, plan) in plans)
            {
                if (plan.IsFlexible)
                {
                    var extra = Math.Min(left, plan.MaximumHeight - plan.Height);
                    plan.Allocated = plan.Height + extra;
                    left -= extra;
                }
                else
                {
                    plan.Allocated = plan.Height;
                }
            }

            // Half of what remains goes above the rows and half below, which centres the block.
            var y = context.Y0 + left / 2;

            foreach (var (_, plan) in plans)
            {
                drafts.AddRange(plan.Place(areaLeft, y, plan.Allocated, areaWidth));

                // When several rows carry a code, the last one placed is recorded.
                if (plan.Code is not null)
                {
                    code = plan.Code;
                }

                y += plan.Allocated + context.Gap;
            }
        }

        return new RecipeLayout(drafts, scale, mode, code);
    }
}
