namespace TalroVia.Application.Printing;

using TalroVia.Core.Editions;

/// <summary>
/// The brand band: the business name inverse on a black block, the logo set into the band instead of carried by
/// its own row, the height coming out of the text rather than out of a tuned best-case. With no logo the name
/// takes the whole band.
/// </summary>
[EditionFeature(Feature.GarmentLabelDesign)]
internal sealed class BandRecipeRow : RecipeRow
{
    private const int BandPadding = 1200;
    private const int LogoGap = 800;

    /// <summary>Inset on the name inside the band, so the longest name draws with room to spare.</summary>
    private const int InverseInset = 1600;

    private readonly bool wantsLogo;

    public BandRecipeRow(int priority, bool wantsLogo) : base(LabelLeftOutKind.ShopName, priority)
    {
        this.wantsLogo = wantsLogo;
    }

    /// <summary>A band with no name is empty.</summary>
    public override bool IsEmpty(RecipeContext context) => !context.Has(LabelFieldKind.BusinessName);

    /// <summary>The name is the extra; the logo is the original's row the band re-housed.</summary>
    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context) =>
        IsEmpty(context) ? [] : wantsLogo && context.HasLogo
            ? [LabelLeftOutKind.ShopName, LabelLeftOutKind.Logo]
            : [LabelLeftOutKind.ShopName];

    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        var name = context.ValueOf(LabelFieldKind.BusinessName);
        if (name.Length == 0)
        {
            return RowPlan.Nothing;
        }

        var logo = wantsLogo && context.HasLogo;
        var namePoints = context.Points(RecipeTextSize.Mid, scaleThousandths);

        // Steps down in half-point units from the Mid size to a 6 pt floor; when the start is
        // already below 600 the loop never runs and the row cannot fit.
        for (var step = namePoints; step >= 600; step -= 50)
        {
            var lineHeight = context.LineHeight(step, bold: true);
            // The band height follows the text's line height plus padding, so smaller text gives a
            // shorter band.
            var height = lineHeight + BandPadding;
            // The logo is drawn square, as wide as the band is tall, so shrinking the text also
            // narrows the logo and frees width for the name.
            var logoWidth = logo ? height : 0;
            var textWidth = columnWidth - logoWidth - (logo ? LogoGap : 0);
            // The fit is measured against the width less the inset while the draft keeps the full
            // text width, leaving margin around the inverse name.
            var fit = context.Fit(name, textWidth - InverseInset, lineHeight, step, bold: true, step);
            if (!fit.Fits)
            {
                continue;
            }

            // The step is copied into a local so the placement closure captures the fitted size,
            // not the loop variable.
            var fitted = step;
            return new RowPlan
            {
                Height = height,
                Place = (x, y, _, _) =>
                {
                    List<RecipeDraft> drafts = [];
                    if (logo)
                    {
                        drafts.Add(new RecipeDraft
                        {
                            Field = LabelFieldKind.BusinessLogo, X = x, Y = y, Width = height, Height = height,
                        });
                    }

                    drafts.Add(new RecipeDraft
                    {
                        Field = LabelFieldKind.BusinessName,
                        X = x + logoWidth + (logo ? LogoGap : 0), Y = y,
                        Width = textWidth, Height = height,
                        PointSizeHundredths = fitted, Bold = true,
                        Alignment = ReceiptAlignment.Centre, Inverse = true,
                    });
                    return drafts;
                },
            };
        }

        return RowPlan.CannotFit;
    }
}
