using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>The advertised prices: what this item used to cost, for the crossing out, and what it
/// costs now. They share one row because a shopper reads the pair together.
/// </summary>
/// <remarks>
/// Three shapes, in the order the row tries them. Side by side — the first caption sits beside its
/// figure just as `Was Rs 99` reads on the shelf edge — with both prices sharing the column's
/// width at the size the line wants. Stacked — the regular price on a line above the promotional
/// one — when that does not fit. And a single price as the hero when only one of the two has a
/// value; when nothing is wanted at all the row is empty and is simply not in the layout.
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.PrintedLabels)]
internal sealed class PromoPriceRecipeRow : RecipeRow
{
    private const int CaptionGap = 900;
    private const int ValueSlack = 500;
    private const int CaptionSlack = 400;
    private const int PriceSlack = 600;
    private const int PriceGap = 2500;

    private readonly bool wantsWas;
    private readonly bool wantsNow;

    public PromoPriceRecipeRow(int priority, bool wantsWas, bool wantsNow)
        : base(LabelLeftOutKind.Price, priority)
    {
        this.wantsWas = wantsWas;
        this.wantsNow = wantsNow;
    }

    public override bool IsEmpty(RecipeContext context) =>
        (!wantsWas || !context.Has(LabelFieldKind.SellingPrice)) &&
        (!wantsNow || !context.Has(LabelFieldKind.PromotionPrice));

    public override IReadOnlyList<LabelLeftOutKind> Carries(RecipeContext context)
    {
        var carried = new List<LabelLeftOutKind>();
        if (wantsWas && context.Has(LabelFieldKind.SellingPrice))
        {
            carried.Add(LabelLeftOutKind.Price);
        }

        if (wantsNow && context.Has(LabelFieldKind.PromotionPrice))
        {
            carried.Add(LabelLeftOutKind.PromoPrice);
        }

        return carried;
    }

    public override RowPlan Plan(RecipeContext context, int columnWidth, int scaleThousandths, RowExtra extra)
    {
        // A field that is not wanted is read as empty, so the checks below treat "not wanted" and
        // "no value" the same way.
        var was = wantsWas ? context.ValueOf(LabelFieldKind.SellingPrice) : string.Empty;
        var now = wantsNow ? context.ValueOf(LabelFieldKind.PromotionPrice) : string.Empty;

        // No promotional price: there is nothing to set beside the regular price, so it is a hero
        // like any other and the row is the ordinary one. With neither, the row is empty.
        if (now.Length == 0)
        {
            return was.Length == 0
                ? RowPlan.Nothing
                : new TextRecipeRow(LabelLeftOutKind.Price, Priority, RecipeTextSize.Hero,
                        new[] { LabelFieldKind.SellingPrice })
                    .Plan(context, columnWidth, scaleThousandths, extra);
        }

        // No regular price but a promotional one: the promotional price is the hero.
        if (was.Length == 0)
        {
            return new TextRecipeRow(LabelLeftOutKind.PromoPrice, Priority, RecipeTextSize.Hero,
                    new[] { LabelFieldKind.PromotionPrice })
                .Plan(context, columnWidth, scaleThousandths, extra);
        }

        // Hero size in hundredths of a point at the label's scale; each attempt below takes a
        // share of it, e.g. tenths 90 takes about nine tenths.
        var dots = context.Points(RecipeTextSize.Hero, scaleThousandths);
        var wasCaption = context.Input.Captions.Was;
        var nowCaption = context.Input.Captions.Now;

        // Side by side first, the hero's size stepping down in five-percent steps until the line
        // fits. At most eight attempts — the side-by-side rung tries seven, the stacked rung one.
        for (var tenths = 100; tenths >= 70; tenths -= 5)
        {
            // Floors of 700 and 600 hundredths keep the hero at 7 pt and the captions at 6 pt at
            // least, however far the steps go down. The small size is half the hero's.
            var heroPt = Math.Max(700, RecipeContext.HalfPoints(dots, tenths, 100));
            var smallPt = Math.Max(600, RecipeContext.HalfPoints(heroPt, 1, 2));
            var wasCaptionWidth = context.TextWidth(wasCaption, smallPt, bold: false);
            var wasWidth = context.TextWidth(was, smallPt, bold: false);
            var nowCaptionWidth = context.TextWidth(nowCaption, smallPt, bold: false);
            // PriceSlack is added to the measured width so that bold figures are not clipped by a
            // box cut to their exact width.
            var heroWidth = context.TextWidth(now, heroPt, bold: true) + PriceSlack;

            var wasLine = wasCaptionWidth + CaptionGap + wasWidth + ValueSlack;
            var nowLine = nowCaptionWidth + CaptionGap + heroWidth;
            // Fit is judged against columnWidth, but placement below uses the width it is handed.
            // The promotional price is pinned to that width's right edge, and the regular price to
            // its left edge.
            if (wasLine + PriceGap + nowLine <= columnWidth)
            {
                var height = context.LineHeight(heroPt, bold: true);
                return new RowPlan
                {
                    Height = height,
                    Place = (x, y, _, w) =>
                    {
                        // The caption sits on the figure's own baseline, so "Was Rs 99" reads as
                        // one line rather than by luck of where two boxes landed.
                        var captionBaseline = y + context.Ascent(heroPt, bold: true)
                                              - context.Ascent(smallPt, bold: false);
                        var smallHeight = context.LineHeight(smallPt, bold: false);
                        // The promotional figure ends flush with the right edge, and its caption
                        // is placed leftwards from it by the same CaptionGap.
                        var nowStart = x + w - heroWidth;
                        return new List<RecipeDraft>(4)
                        {
                            Caption(wasCaption, x, captionBaseline, wasCaptionWidth + CaptionSlack,
                                smallHeight, smallPt),
                            new()
                            {
                                Field = LabelFieldKind.SellingPrice,
                                X = x + wasCaptionWidth + CaptionGap,
                                Y = captionBaseline,
                                Width = wasWidth + ValueSlack,
                                Height = smallHeight,
                                PointSizeHundredths = smallPt,
                                Strike = true,
                            },
                            Caption(nowCaption, nowStart - CaptionGap - nowCaptionWidth, captionBaseline,
                                nowCaptionWidth + CaptionSlack, smallHeight, smallPt),
                            new()
                            {
                                Field = LabelFieldKind.PromotionPrice,
                                X = nowStart,
                                Y = y,
                                Width = heroWidth,
                                Height = height,
                                PointSizeHundredths = heroPt,
                                Bold = true,
                                Alignment = ReceiptAlignment.Right,
                            },
                        };
                    },
                };
            }
        }

        // Stacked: the regular price with its caption on a small line, the promotional price
        // below it as the hero, at a size between the side-by-side form's largest and smallest.
        var stackedHero = Math.Max(700, RecipeContext.HalfPoints(dots, 85, 100));
        var stackedSmall = Math.Max(600, RecipeContext.HalfPoints(stackedHero, 1, 2));
        var capWidth = context.TextWidth(wasCaption, stackedSmall, bold: false);
        var backWidth = context.TextWidth(was, stackedSmall, bold: false);
        var nowCapWidth = context.TextWidth(nowCaption, stackedSmall, bold: false);
        var nowWidth = context.TextWidth(now, stackedHero, bold: true) + PriceSlack;

        // If the captioned regular price or the promotional price alone does not fit on a line,
        // the row cannot be placed.
        var wasNeed = capWidth + CaptionGap + backWidth + ValueSlack;
        if (wasNeed > columnWidth || nowWidth > columnWidth)
        {
            return RowPlan.CannotFit;
        }

        // Only the promotional caption may be given up to save width. The regular price always
        // keeps its caption, because wasNeed above already includes it.
        var nowCaptioned = nowCapWidth + CaptionGap + nowWidth <= columnWidth;
        // Centring below uses nowNeed, so it has to match whichever form of the second line is
        // drawn.
        var nowNeed = nowCaptioned ? nowCapWidth + CaptionGap + nowWidth : nowWidth;
        var smallLine = context.LineHeight(stackedSmall, bold: false);
        var heroLine = context.LineHeight(stackedHero, bold: true);
        return new RowPlan
        {
            Height = smallLine + heroLine,
            Place = (x, y, _, w) =>
            {
                // Both lines are centred independently unless the row is set to the left, so they
                // need not start at the same x.
                var freeWasStart = extra.Align == ReceiptAlignment.Left
                    ? x
                    : x + (w - wasNeed) / 2;
                var freeNowStart = extra.Align == ReceiptAlignment.Left
                    ? x
                    : x + (w - nowNeed) / 2;
                // The baseline of the second line's caption: it sits below the small line and is
                // lowered to the hero's baseline, so the caption and the hero figure read as one
                // line.
                var heroBaseline = y + smallLine
                                   + context.Ascent(stackedHero, bold: true)
                                   - context.Ascent(stackedSmall, bold: false);
                var drafts = new List<RecipeDraft>(nowCaptioned ? 4 : 3)
                {
                    Caption(wasCaption, freeWasStart, y, capWidth + CaptionSlack, smallLine, stackedSmall),
                    new()
                    {
                        Field = LabelFieldKind.SellingPrice,
                        X = freeWasStart + capWidth + CaptionGap,
                        Y = y,
                        Width = backWidth + ValueSlack,
                        Height = smallLine,
                        PointSizeHundredths = stackedSmall,
                        Strike = true,
                    },
                };
                if (nowCaptioned)
                {
                    drafts.Add(Caption(nowCaption, freeNowStart, heroBaseline, nowCapWidth + CaptionSlack,
                        smallLine, stackedSmall));
                }

                drafts.Add(new RecipeDraft
                {
                    Field = LabelFieldKind.PromotionPrice,
                    X = nowCaptioned ? freeNowStart + nowCapWidth + CaptionGap : freeNowStart,
                    Y = y + smallLine,
                    Width = nowWidth,
                    Height = heroLine,
                    PointSizeHundredths = stackedHero,
                    Bold = true,
                });
                return drafts;
            },
        };
    }

    /// <summary>
    /// Captions are printed as custom text under the CustomLine field kind, not as a price field.
    /// </summary>
    private static RecipeDraft Caption(string text, int x, int y, int width, int height, int pt) => new()
    {
        Field = LabelFieldKind.CustomLine,
        X = x,
        Y = y,
        Width = width,
        Height = height,
        PointSizeHundredths = pt,
        CustomText = text,
    };
}
