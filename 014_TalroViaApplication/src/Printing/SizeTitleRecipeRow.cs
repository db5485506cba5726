namespace TalroVia.Application.Printing;

using TalroVia.Core.Editions;

/// <summary>
/// The size box with its title: the size code inverse in a box of its own, and beside it the product name, or
/// failing that the short name. Degraded rungs wrap the title beside the box, then set it under the box, then
/// leave it out.
/// </summary>
[EditionFeature(Feature.GarmentLabelDesign)]
internal sealed class SizeTitleRecipeRow : RecipeRow
{
    /// <summary>The code box sizes off a multiple of the size text, so a larger size text grows the box.</summary>
    private const int CodeMultiplierPermille = 1150;

    /// <summary>The cap on the code by the chosen size text: solid at Large, lighter below.</summary>
    private const int LargeCodePermille = 1000;
    private const int MediumCodePermille = 750;
    private const int SmallCodePermille = 550;

    /// <summary>The title sizes off the name text, set a touch under it.</summary>
    private const int TitleMultiplierPermille = 900;

    /// <summary>Slack over the measured code width.</summary>
    private const int BoxSlack = 500;
    /// <summary>Added to the code's line height, so the code has headroom top and bottom.</summary>
    private const int BoxPadding = 600;

    /// <summary>Space between the box and its title.</summary>
    private const int TitleGap = 1200;

    /// <summary>The box never takes more than this share of the row, or a long code crowds the title out.</summary>
    private const int MaximumBoxPercent = 60;

    /// <summary>The smallest point size a title may shrink to.</summary>
    private const int ReadableNameFloor = 600;

    /// <summary>The wrapped rung may run the title over this many lines before the row gives up on it.</summary>
    private const int WrappedNameLines = 3;

    /// <summary>The below-the-box rung may run the title over this many.</summary>
    private const int BelowNameLines = 2;

    /// <summary>The degradation rungs: wrap the title, set it below the box, leave it out.</summary>
    private const int WrapRung = 1;
    private const int BelowRung = 2;
    private const int NameLeftOutRung = 3;

    private readonly bool wantsTitle;
    private readonly int rung;
    private readonly TextRecipeRow titleOnly;

    public SizeTitleRecipeRow(int priority, bool wantsTitle, int rung = 0)
        : base(LabelLeftOutKind.Size, priority)
    {
        this.wantsTitle = wantsTitle;
        this.rung = rung;
        titleOnly = new TextRecipeRow(LabelLeftOutKind.Name, priority, RecipeTextSize.Name,
            [LabelFieldKind.ProductName, LabelFieldKind.ShortName], lines: TextRecipeRow.NameLines,
            multiplierPermille: TitleMultiplierPermille);
    }

    /// <summary>Empty only when there is neither a size code nor a wanted title to draw.</summary>
    public override bool IsEmpty(RecipeContext context) =>
        !context.Has(LabelFieldKind.SizeCode) && (!wantsTitle || titleOnly.IsEmpty(context));

    /// <summary>The code is the extra; the title rides along only while a rung still draws it.</summary>
    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context)
    {
        var carried = new List<LabelLeftOutKind>();
        if (context.Has(LabelFieldKind.SizeCode))
        {
            carried.Add(LabelLeftOutKind.Size);
        }

        // From the leave-out rung on, the title is no longer carried and is reported as forgone
        // instead.
        if (wantsTitle && rung < NameLeftOutRung)
        {
            carried.AddRange(titleOnly.Carries(context));
        }

        return carried;
    }

    /// <summary>
    /// Only the undegraded row with both a code and a title offers rungs; it offers three, and the
    /// degraded rows offer none so they are not degraded again.
    /// </summary>
    public override int Rungs(RecipeContext context) =>
        rung == 0 && wantsTitle && context.Has(LabelFieldKind.SizeCode)
            && !titleOnly.IsEmpty(context)
            ? NameLeftOutRung
            : 0;

    public override RecipeRow Degraded(int rung) => new SizeTitleRecipeRow(Priority, wantsTitle, rung);

    public override IReadOnlyList<LabelLeftOutKind> ForgoneWhenDegraded(RecipeContext context)
    {
        List<LabelLeftOutKind> forgone = [];
        if (rung >= NameLeftOutRung && wantsTitle)
        {
            forgone.AddRange(titleOnly.Carries(context));
        }

        return forgone;
    }

    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        var code = context.ValueOf(LabelFieldKind.SizeCode);
        if (code.Length == 0)
        {
            // With no size code the row is only the title, wrapped over as many lines as needed at
            // a fixed size.
            return wantsTitle ? titleOnly.Plan(context, columnWidth, scaleThousandths, extra) : RowPlan.Nothing;
        }

        // Product name is tried before short name; empty values are dropped, and from the
        // leave-out rung the list is empty so only the box is drawn.
        string[] titles = wantsTitle && rung < NameLeftOutRung
            ? [.. new[] { LabelFieldKind.ProductName, LabelFieldKind.ShortName }
                .Select(context.ValueOf).Where(text => text.Length > 0)]
            : [];

        // Any size text choice other than Small or Medium, including unknown values, uses the
        // Large cap.
        var codePermille = context.Input.Choices.SizeTextSize switch
        {
            LabelTextSize.Small => SmallCodePermille,
            LabelTextSize.Medium => MediumCodePermille,
            _ => LargeCodePermille,
        };
        // Multiplied in long before dividing so a large scale cannot overflow; at scale 1000 the
        // code scale is 1150.
        var codeScale = (int)(scaleThousandths * CodeMultiplierPermille / 1000L);
        var codeStart = context.Points(RecipeTextSize.HeroXl, codeScale);
        // The cap is a fraction of the code start: with Medium, the code may be at most 75 percent
        // of the enlarged hero size.
        var codeCap = context.Points(RecipeTextSize.HeroXl, (int)((long)codeScale * codePermille / 1000L));
        var titleStart = context.Points(RecipeTextSize.Name, (int)(scaleThousandths * TitleMultiplierPermille / 1000L));

        // The loop floor is 8 pt, or the start itself when smaller, so the loop always runs at
        // least once.
        var readableFloor = Math.Min(codeStart, 800);

        // Beside the box first: the code at the largest size that leaves the most complete title room. Only a
        // degraded rung wraps the title, and only a further one sets it under the box.
        for (var point = codeStart; point >= readableFloor; point -= 50)
        {
            // The box text is capped but the box height below still follows the uncapped point
            // when a title is present, so a lighter code keeps a box tall enough to set the title
            // beside it.
            var codePoints = Math.Min(point, codeCap);
            var boxHeight = context.LineHeight(titles.Length == 0 ? codePoints : point, bold: true) + BoxPadding;
            // Two 800 margins flank the code, plus slack over the measured width.
            var boxWidth = context.TextWidth(code, codePoints, bold: true) + (2 * 800) + BoxSlack;
            if (boxWidth > columnWidth)
            {
                continue;
            }

            if (titles.Length == 0)
            {
                return new RowPlan
                {
                    Height = boxHeight,
                    Place = (x, y, _, _) => [Box(x, y, boxWidth, boxHeight, codePoints)],
                };
            }

            // Checked only with a title present: a code-only box may fill the row, but beside a
            // title the box is held to 60 percent, e.g. 36000 of a 60000 column.
            if ((long)boxWidth * 100 > (long)columnWidth * MaximumBoxPercent)
            {
                continue;
            }

            var titleWidth = columnWidth - boxWidth - TitleGap;
            foreach (var title in titles)
            {
                // Here the title must fit within the box height, so it runs over only as many
                // lines as the box is tall; wrapping past that is left to degraded rungs.
                var fit = context.Fit(title, titleWidth, boxHeight, titleStart,
                    bold: false, minimumPointSizeHundredths: ReadableNameFloor);
                if (!fit.Fits)
                {
                    continue;
                }

                var titleHeight = fit.Lines * fit.LineHeightMicrometres;
                var titlePoints = fit.PointSizeHundredths;
                var field = FieldOf(context, title);
                return new RowPlan
                {
                    Height = boxHeight,
                    Place = (x, y, _, _) =>
                    {
                        List<RecipeDraft> drafts =
                        [
                            Box(x, y, boxWidth, boxHeight, codePoints),
                            new RecipeDraft
                            {
                                Field = field, X = x + boxWidth + TitleGap, Y = y + Math.Max(0, (boxHeight - titleHeight) / 2),
                                Width = titleWidth, Height = titleHeight,
                                PointSizeHundredths = titlePoints, Alignment = ReceiptAlignment.Left,
                            },
                        ];
                        return drafts;
                    },
                };
            }
        }

        // The undegraded rung stops here; rung 1 tries only wrapping and rung 2 also tries setting
        // the title below.
        if (titles.Length == 0 || rung < WrapRung)
        {
            return RowPlan.CannotFit;
        }

        CodeSizes sizes = new(codeStart, codeCap, titleStart, readableFloor);
        var plan = PlanWrapped(context, columnWidth, code, titles, sizes)
            ?? (rung >= BelowRung ? PlanBelow(context, columnWidth, code, titles, sizes) : null);
        return plan ?? RowPlan.CannotFit;
    }

    private static RowPlan? PlanWrapped(RecipeContext context, int columnWidth, string code, string[] titles, CodeSizes sizes)
    {
        var wrapInk = WrappedNameLines * context.LineHeight(ReadableNameFloor, bold: false);

        for (var point = sizes.Start; point >= sizes.Floor; point -= 50)
        {
            var codePoints = Math.Min(point, sizes.Capped);
            // Unlike the below layout, the box height uses the uncapped point, matching the
            // beside-the-box box.
            var boxHeight = context.LineHeight(point, bold: true) + BoxPadding;
            var boxWidth = context.TextWidth(code, codePoints, bold: true) + (2 * 800) + BoxSlack;
            if (boxWidth > columnWidth || (long)boxWidth * 100 > (long)columnWidth * MaximumBoxPercent)
            {
                continue;
            }

            var titleWidth = columnWidth - boxWidth - TitleGap;
            foreach (var title in titles)
            {
                // The title may take three floor-sized lines or the box height, whichever is
                // larger, so the row can grow taller than the box.
                var fit = context.Fit(title, titleWidth, Math.Max(wrapInk, boxHeight), sizes.TitleStart,
                    bold: false, minimumPointSizeHundredths: ReadableNameFloor);
                if (!fit.Fits)
                {
                    continue;
                }

                var titleHeight = fit.Lines * fit.LineHeightMicrometres;
                // The row takes the taller of box and title, and both are centred in it.
                var rowHeight = Math.Max(boxHeight, titleHeight);
                var titlePoints = fit.PointSizeHundredths;
                var field = FieldOf(context, title);
                return new RowPlan
                {
                    Height = rowHeight,
                    Place = (x, y, _, _) =>
                    {
                        var boxTop = y + ((rowHeight - boxHeight) / 2);
                        List<RecipeDraft> drafts =
                        [
                            Box(x, boxTop, boxWidth, boxHeight, codePoints),
                            new RecipeDraft
                            {
                                Field = field, X = x + boxWidth + TitleGap, Y = y + ((rowHeight - titleHeight) / 2),
                                Width = titleWidth, Height = titleHeight,
                                PointSizeHundredths = titlePoints, Alignment = ReceiptAlignment.Left,
                            },
                        ];
                        return drafts;
                    },
                };
            }
        }

        return null;
    }

    /// <summary>
    /// The box at the left, its title printed full width under it, over at most <see cref="BelowNameLines"/> lines.
    /// </summary>
    private static RowPlan? PlanBelow(RecipeContext context, int columnWidth, string code, string[] titles, CodeSizes sizes)
    {
        var inkBelow = BelowNameLines * context.LineHeight(ReadableNameFloor, bold: false);

        for (var point = sizes.Start; point >= sizes.Floor; point -= 50)
        {
            var codePoints = Math.Min(point, sizes.Capped);
            // The box height follows the capped code size, since no title is set beside it.
            var boxHeight = context.LineHeight(codePoints, bold: true) + BoxPadding;
            var boxWidth = context.TextWidth(code, codePoints, bold: true) + (2 * 800) + BoxSlack;
            if (boxWidth > columnWidth)
            {
                continue;
            }

            foreach (var title in titles)
            {
                // The title spans the full column, independent of the box width.
                var fit = context.Fit(title, columnWidth, inkBelow, sizes.TitleStart,
                    bold: false, minimumPointSizeHundredths: ReadableNameFloor);
                if (!fit.Fits)
                {
                    continue;
                }

                var titleHeight = fit.Lines * fit.LineHeightMicrometres;
                var titlePoints = fit.PointSizeHundredths;
                // The context's gap separates the box from the title; it is included in the row
                // height.
                var gap = context.Gap;
                var field = FieldOf(context, title);
                return new RowPlan
                {
                    Height = boxHeight + gap + titleHeight,
                    Place = (x, y, _, width) =>
                    {
                        List<RecipeDraft> drafts =
                        [
                            Box(x, y, boxWidth, boxHeight, codePoints),
                            new RecipeDraft
                            {
                                Field = field, X = x, Y = y + boxHeight + gap,
                                Width = width, Height = titleHeight,
                                PointSizeHundredths = titlePoints, Alignment = ReceiptAlignment.Left,
                            },
                        ];
                        return drafts;
                    },
                };
            }

            // The title's room does not depend on the code size, so a smaller code cannot help: stop measuring.
            break;
        }

        return null;
    }

    private static LabelFieldKind FieldOf(RecipeContext context, string title) =>
        title == context.ValueOf(LabelFieldKind.ProductName) ? LabelFieldKind.ProductName : LabelFieldKind.ShortName;

    private static RecipeDraft Box(int x, int y, int width, int height, int pt) => new()
    {
        Field = LabelFieldKind.SizeCode, X = x, Y = y, Width = width, Height = height,
        PointSizeHundredths = pt, Bold = true, Alignment = ReceiptAlignment.Centre, Inverse = true,
    };

    /// <summary>What both fit functions need about the code's sizing.</summary>
    private readonly record struct CodeSizes(int Start, int Capped, int TitleStart, int Floor);
}
