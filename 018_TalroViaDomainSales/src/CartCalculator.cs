using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>
/// The money figures of a cart: per line the net, tax, discount, invoice-discount share,
/// group discount and promotion discount, and the document totals built from them.
/// An invoice discount is distributed over the lines by their pre-tax weight, and no line
/// takes more of it than keeps its figure at its price floor.
/// </summary>
#pragma warning disable S1541, S3776
public static class CartCalculator
{
    /// <summary>
    /// The divisor of a scaled group percentage: 15% is <c>150000</c>.
    /// </summary>
    internal const decimal GroupPercentageDivisor = 1_000_000m;

    /// <summary>
    /// <paramref name="after"/> held against <paramref name="before"/> and
    /// <paramref name="floor"/>. The <c>bool</c> names that the floor bit.
    /// </summary>
    internal static (Money Figure, bool Held) HoldAtFloor(Money after, Money before, Money? floor) =>
        PriceFloor.HoldAt(after, before, floor);

    public static CartCalculation Recalculate(
        IReadOnlyList<CartLineInput> lines,
        Currency currency,
        RoundingMode mode,
        RoundOffPolicy roundOff,
        ManualDiscount invoiceDiscount = default,
        CustomerGroupDiscount groupDiscount = default)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var zero = Money.Zero(currency);
        // A group percentage that gives nothing takes no part in the calculation.
        var groupScaled = groupDiscount.GivesDiscount ? groupDiscount.ScaledPercentage : 0L;

        // Pass (a): each line without an invoice share, and the weights the invoice discount
        // is distributed over. A line excepted from bill discounts, or whose stack left the
        // bill discount out, weighs nothing.
        var passA = new CartLineCalculation[lines.Count];
        var weights = new long[lines.Count];
        long basis = 0L;
        long units = 0L;
        for (int i = 0; i < lines.Count; i++)
        {
            passA[i] = CalculateLine(lines[i], currency, mode, zero, groupScaled);
            // The pre-tax weight adds back the line's own discount and takes off the group
            // discount. Discount and GroupDiscount are both zero or negative, so this gives the
            // figure before those discounts. With a net of 100.00, a discount of -10.00 and a
            // group discount of -5.00, the weight is 95.00.
            var pre = passA[i].Net + passA[i].Discount - passA[i].GroupDiscount;
            weights[i] = pre.ScaledUnits > 0L
                && !lines[i].DiscountProhibited
                && !passA[i].StackBillLeftOut
                ? pre.ScaledUnits
                : 0L;
            // The weights and quantities are summed in checked context. An overflow throws rather
            // than wrapping, so a wrapped basis never reaches the distribution.
            basis = checked(basis + weights[i]);
            units = checked(units + lines[i].Quantity.ScaledUnits);
        }

        // Returns null where there is no invoice discount, or where the discount is worth nothing
        // on this basis. The else branch below handles that case.
        var allocation = Distribute(invoiceDiscount, weights, basis, currency, mode);

        // Every line records its gross before the invoice discount and its place in the
        // discount stack, whether or not there is a bill discount.
        Money? invoiceHeld = null;
        if (allocation is not null)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var gross = passA[i].Gross;
                // Each line is run again with its share, because the share changes its tax, group
                // discount and floor hold. The gross from pass (a) is kept beforehand as the
                // figure before the invoice discount.
                var (line, held) = TakeShareAtFloor(
                    lines[i], passA[i], allocation[i], currency, mode, groupScaled);
                passA[i] = StateBillInStack(line with
                {
                    GrossBeforeInvoiceDiscount = gross,
                    BillShareHeld = held,
                }, billExists: true);

                // The part of the invoice discount the floors kept off the lines.
                if (held is { } h)
                {
                    invoiceHeld = invoiceHeld is { } acc ? acc + h : h;
                }
            }
        }
        else
        {
            for (int i = 0; i < passA.Length; i++)
            {
                passA[i] = StateBillInStack(passA[i] with
                {
                    GrossBeforeInvoiceDiscount = passA[i].Gross,
                }, billExists: false);
            }
        }

        var net = zero;
        var tax = zero;
        var discounted = zero;
        var billDiscounted = zero;
        var groupDiscounted = zero;
        var promotionDiscounted = zero;
        foreach (var line in passA)
        {
            net += line.Net;
            tax += line.Tax;
            discounted += line.Discount;
            billDiscounted += line.InvoiceDiscount;
            groupDiscounted += line.GroupDiscount;
            promotionDiscounted += line.PromotionDiscount;
        }

        // The round-off is applied to the total after discounts. Discounted is zero or negative,
        // so net + tax + discounted is what the customer pays before round-off.
        var preRoundOff = net + tax + discounted;
        var roundOffResult = preRoundOff.ApplyDocumentRoundOff(roundOff, mode);
        var totals = DocumentTotals.Compute(
            lineSubtotal: net,
            taxes: tax,
            mode: mode,
            discounts: discounted,
            charges: null,
            roundOff: roundOffResult.Adjustment);

        // Checked before the totals are asserted, so a negative total gets its own fault.
        // Nothing is clamped.
        if (totals.Total.IsNegative)
        {
            throw new CartCalculationException(CartCalculationFault.NegativeTotal,
                FormattableString.Invariant($"The document total came to {totals.Total}, which POS-095 forbids. Nothing is clamped: a total silently moved to zero is a sale rung up at the wrong price."));
        }

        totals.Assert();
        // The line-own discount is what is left of the discount total once the invoice, group and
        // promotion parts are taken out. All four are summed over the same lines.
        return new CartCalculation(passA, totals, units, discounted - billDiscounted - groupDiscounted - promotionDiscounted, billDiscounted, Money.FromScaledUnits(basis, currency), groupDiscounted, promotionDiscounted)
        {
            // What the floors kept of the invoice discount, apart from any line's own figure.
            InvoiceDiscountHeld = invoiceHeld,
        };
    }

    /// <summary>
    /// <paramref name="line"/>'s place in a discount stack with regard to the bill discount.
    /// <para>A line whose stack left the bill discount out records it as set aside where a
    /// bill discount exists; otherwise a line that carries a share of the bill discount
    /// records it as applied. With no bill discount nothing is stated about it.</para>
    /// </summary>
    private static CartLineCalculation StateBillInStack(CartLineCalculation line, bool billExists)
    {
        // A line with nothing applied in its stack is not stacking, and is returned as it stands.
        if (line.StackApplied == DiscountSources.None)
        {
            return line;
        }

        // Any invoice-discount flag from pass (a) is cleared first, so the flag is set again from
        // scratch on each call.
        var applied = line.StackApplied & ~DiscountSources.InvoiceDiscount;
        var declined = line.StackSetAside;
        if (line.StackBillLeftOut)
        {
            if (billExists)
            {
                declined |= DiscountSources.InvoiceDiscount;
            }
        }
        else if (billExists)
        {
            // A line that takes none of the bill discount does not have it stated as applied.
            var bill = line.InvoiceDiscount;
            if (!bill.IsZero)
            {
                applied |= DiscountSources.InvoiceDiscount;
            }
        }

        return line with { StackApplied = applied, StackSetAside = declined };
    }

    /// <summary>
    /// <paramref name="line"/> recalculated at its share of the bill discount, taking no more
    /// of it than keeps its figure at the floor.
    /// <para>Where the whole share keeps the line at or above the floor, the whole share is
    /// taken. Where even no share leaves the line above the floor, none is taken and the whole
    /// share is held. Otherwise the largest share in whole minor units that keeps the line at
    /// the floor is found by binary search, and the rest is held.</para>
    /// </summary>
    private static (CartLineCalculation Line, Money? Held) TakeShareAtFloor(
        CartLineInput line,
        CartLineCalculation passA,
        Money share,
        Currency currency,
        RoundingMode mode,
        long groupPercentage)
    {
        var atShare = CalculateLine(line, currency, mode, share, groupPercentage);
        // A correction line, or a line with no positive share, takes its share unchecked against
        // the floor.
        if (line.FromCorrection || share.ScaledUnits <= 0)
        {
            return (atShare, null);
        }

        Money? floor;
        try
        {
            floor = PriceFloor.For(line, mode).Standing;
        }
        catch (OverflowException ex)
        {
            throw new CartCalculationException(CartCalculationFault.QuantityRange,
                FormattableString.Invariant($"Line '{line.ProductName}' at {line.Quantity} against a minimum price does not fit a scale-4 Int64."), ex);
        }

        // With no floor, or a full share that still reaches the floor, the whole share is taken
        // and nothing is held.
        if (floor is not { } standing || PriceFloor.FinalFigure(line, atShare) >= standing)
        {
            return (atShare, null);
        }

        // Only the run without a share is tested here. If even that sits at or below the floor,
        // any share would push the line further below it.
        if (PriceFloor.FinalFigure(line, passA) <= standing)
        {
            // Even without a share the line has no room above the floor: the whole share is held.
            return (passA, share);
        }

        // Binary search over whole minor units of the share for the largest share whose
        // final figure stays at or above the floor.
        var unit = (long)(currency.SmallestUnit() * 10_000m);
        long lo = 0L;                        // largest amount known to keep the line at the floor
        // Counts whole minor units of the share. With a smallest unit of 0.01 at scale 4, unit is
        // 100, so a share of 12.34 (123400 scaled) searches from 0 up to 1234.
        long hi = share.ScaledUnits / unit;  // largest amount that could be taken
        var best = passA;                    // the run at `lo`
        while (lo < hi)
        {
            // Rounds the midpoint up so that lo = mid always moves the search forward. With lo = 3
            // and hi = 4, mid is 4, not 3, and the loop cannot stall. lo only ever takes a value
            // that was tested to keep the line at or above the floor.
            long mid = lo + (hi - lo + 1L) / 2L;
            var candidate = CalculateLine(line, currency, mode,
                Money.FromScaledUnits(mid * unit, currency), groupPercentage);
            if (PriceFloor.FinalFigure(line, candidate) >= standing)
            {
                lo = mid;
                best = candidate;
            }
            else
            {
                hi = mid - 1L;
            }
        }

        // The held part is the share less what was taken. A share of 12.34 with 9.87 taken holds
        // 2.47.
        return (best, share - Money.FromScaledUnits(lo * unit, currency));
    }

    /// <summary>
    /// What <paramref name="line"/> comes to with its manual discount and promotion removed,
    /// without a group discount or an invoice share.
    /// </summary>
    public static Money GrossBeforeDiscounts(CartLineInput line, Currency currency, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);
        return CalculateLine(
            line with { Discount = ManualDiscount.None, Promotion = null },
            currency,
            mode,
            Money.Zero(currency),
            groupPercentage: 0L).Gross;
    }

    private static Money[]? Distribute(
        ManualDiscount invoiceDiscount,
        long[] weights,
        long basis,
        Currency currency,
        RoundingMode mode)
    {
        if (invoiceDiscount.IsNone)
        {
            return null; // No invoice discount.
        }

        // A zero basis means no line can carry a share. The discount is refused rather than
        // silently dropped.
        if (basis <= 0)
        {
            throw new CartCalculationException(
                CartCalculationFault.NothingDiscountable,
                "There is nothing on this bill an invoice discount can be taken off, so there is no basis to distribute one over (POS-091, POS-095).");
        }

        var discountable = Money.FromScaledUnits(basis, currency);
        var remainder = invoiceDiscount.RemainderOf(discountable, mode);
        // A negative remainder means the discount is worth more than the basis it comes off.
        if (remainder.IsNegative)
        {
            throw new CartCalculationException(CartCalculationFault.DiscountExceedsBill,
                FormattableString.Invariant($"An invoice discount of {discountable - remainder} is worth more than the {discountable} it would come off, which POS-095 forbids."));
        }

        var allocatedBasis = discountable - remainder;
        if (allocatedBasis.ScaledUnits == 0)
        {
            return null; // The discount is worth nothing on this basis.
        }

        var zero = Money.Zero(currency);
        var allocation = new Money[weights.Length];
        for (int i = 0; i < allocation.Length; i++)
        {
            allocation[i] = zero;
        }

        // Where the discount takes the whole basis, every weight is its share exactly. This avoids
        // rounding in the allocation.
        if (remainder.ScaledUnits == 0)
        {
            // The discount takes the whole basis: every line gives up exactly its weight.
            for (int i = 0; i < weights.Length; i++)
            {
                allocation[i] = Money.FromScaledUnits(weights[i], currency);
            }

            return allocation;
        }

        int eligibleCount = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] > 0)
            {
                eligibleCount++;
            }
        }

        // Only lines with a positive weight enter the allocation. The index array maps each share
        // back to its line, and every other line keeps zero.
        var eligibleWeights = new long[eligibleCount];
        var eligibleIndexes = new int[eligibleCount];
        int next = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] > 0)
            {
                eligibleWeights[next] = weights[i];
                eligibleIndexes[next] = i;
                next++;
            }
        }

        var shares = allocatedBasis.Allocate(eligibleWeights);
        for (int k = 0; k < shares.Length; k++)
        {
            allocation[eligibleIndexes[k]] = shares[k];
        }

        return allocation;
    }

    private static CartLineCalculation CalculateLine(
        CartLineInput line,
        Currency currency,
        RoundingMode mode,
        Money invoiceShare,
        long groupPercentage)
    {
        ArgumentNullException.ThrowIfNull(line);
        var groupPrice = line.PriceSource == PriceSource.CustomerGroup;

        // The factor a group discount leaves of a figure; none where there is no percentage,
        // the line is excepted from discounts, or it is priced off the customer group.
        decimal? groupDivisorDecimal = groupPercentage > 0L && !line.DiscountProhibited && !groupPrice
            ? decimal.One - groupPercentage / GroupPercentageDivisor
            : null;

        var group = Money.Zero(currency);
        bool groupHeld = false;
        // The currency checks come before any arithmetic, so a mismatched line never produces a
        // figure.
        if (line.UnitPrice.Currency != currency)
        {
            throw new CartCalculationException(CartCalculationFault.CurrencyMismatch,
                FormattableString.Invariant($"Line '{line.ProductName}' is priced in {line.UnitPrice.Currency} but the cart trades in {currency}. Converting here would invent an exchange rate nobody configured."));
        }

        if (line.Quantity.IsNegative)
        {
            throw new CartCalculationException(CartCalculationFault.NegativeQuantity,
                FormattableString.Invariant($"Line '{line.ProductName}' carries a negative quantity, which POS-063 makes the mechanism of a Return document only."));
        }

        if (line.MinimumUnitPrice is { Currency: var minCurrency } && minCurrency != currency)
        {
            throw new CartCalculationException(CartCalculationFault.CurrencyMismatch,
                FormattableString.Invariant($"Line '{line.ProductName}' carries a minimum price in {minCurrency} but the cart trades in {currency}."));
        }

        Money grossBeforeDiscounts;
        Money? floorLine = null;
        try
        {
            grossBeforeDiscounts = line.UnitPrice.Multiply(line.Quantity.ToDecimal(), mode);
            if (line.MinimumUnitPrice is not null)
            {
                floorLine = PriceFloor.For(line.MinimumUnitPrice, line.Quantity, mode).Line;
            }
        }
        catch (OverflowException ex)
        {
            // A price times a quantity can exceed a scale-4 Int64; that is reported, not
            // left to overflow.
            throw new CartCalculationException(CartCalculationFault.QuantityRange,
                FormattableString.Invariant($"Line '{line.ProductName}' at {line.Quantity} × {line.UnitPrice} does not fit a scale-4 Int64."), ex);
        }

        // Which discounts are present on the line, and whether they are stacked.
        var present = DiscountStacking.PresentSources(line, groupDivisorDecimal.HasValue);
        var stacking = DiscountStacking.IsActive(line.DiscountChoice, present);
        var applied = stacking
            ? line.DiscountChoice.Applied
            : DiscountSources.None;
        // Under stacking the manual discount is taken later, and only where it is applied.
        var discountExtension = stacking && !applied.HasFlag(DiscountSources.LineDiscount)
            ? grossBeforeDiscounts
            : line.Discount.RemainderOf(grossBeforeDiscounts, mode);

        Money? ownHeld = null;
        // Holding the manual discount here is done only where the line does not stack. A stacking
        // line is held inside StackDiscounts instead.
        if (floorLine is { } floor && !line.Discount.IsNone && !line.FromCorrection && !stacking)
        {
            // A manual discount that would carry the line below its floor, or below an approved
            // lower figure, is held there, and what was held is recorded.
            var standing = line.BelowMinimumApprovedLineFigure is { } approvedFigure && approvedFigure < floor
                ? approvedFigure
                : floor;
            var figure = discountExtension.RoundLineTotal(mode).Value;
            if (figure < standing)
            {
                var (held, bit) = PriceFloor.HoldAt(
                    figure,
                    grossBeforeDiscounts.RoundLineTotal(mode).Value,
                    standing);
                // ownHeld is recorded only where the hold raised the figure.
                if (bit && held > figure)
                {
                    ownHeld = held - figure;
                    discountExtension = held;
                }
            }
        }

        var promotionOutcome = PromotionOutcome.None;
        bool promotionHeld = false;
        bool promotionApplied = false;
        Money? promotionFigure = null;
        Money? stackHeldBy = null;
        if (stacking)
        {
            (discountExtension, promotionFigure, promotionHeld, stackHeldBy) =
                StackDiscounts(line, grossBeforeDiscounts, applied, floorLine, mode);
            promotionApplied = applied.HasFlag(DiscountSources.PromotionOffer) && promotionFigure.HasValue;
            promotionOutcome = promotionApplied ? PromotionOutcome.Applied : PromotionOutcome.SetAside;
            if (!applied.HasFlag(DiscountSources.GroupDiscount))
            {
                groupDivisorDecimal = null;
            }
        }
        else if (line.Promotion is { } promotion)
        {
            // Without stacking a promotion reward and the manual discount contest; the winner
            // alone prices the line, and a winning reward replaces the group discount.
            var contest = ContestPromotion(
                line, promotion, grossBeforeDiscounts, discountExtension, groupDivisorDecimal, floorLine, mode);
            promotionApplied = contest.Applies;
            promotionHeld = contest.HeldAtMinimum;
            promotionOutcome = contest.Outcome;
            if (promotionApplied)
            {
                // A winning promotion replaces both the manual figure and the group discount.
                discountExtension = contest.Figure!.Value;
                promotionFigure = discountExtension;
                groupDivisorDecimal = null;
            }
        }

        var promotionDiscount = Money.Zero(currency);
        Money net;
        Money tax;
        IReadOnlyList<Money> taxComponents;
        Money gross;
        Money discount;
        Money billDiscount;
        if (line.PriceIsTaxInclusive)
        {
            var extension = discountExtension.RoundLineTotal(mode).Value;
            var grossBefore = grossBeforeDiscounts.RoundLineTotal(mode).Value;
            if (line.TaxComponentRates.Count == 0)
            {
                if (promotionApplied)
                {
                    promotionDiscount = promotionFigure!.Value.RoundLineTotal(mode).Value - grossBefore;
                }

                // With tax-inclusive pricing and no tax rates, the share comes straight off the
                // inclusive extension, before the group factor.
                extension -= invoiceShare;
                if (groupDivisorDecimal is { } divisor)
                {
                    var afterGroup = extension.Multiply(divisor, mode).RoundLineTotal(mode).Value;
                    (afterGroup, groupHeld) = HoldAtFloor(afterGroup, extension, floorLine);
                    group = afterGroup - extension;
                    extension = afterGroup;
                }

                net = grossBefore;
                tax = Money.Zero(currency);
                taxComponents = Array.Empty<Money>();
                discount = extension - grossBefore;
                billDiscount = -invoiceShare;
            }
            else
            {
                var (taxed, components) = TaxInclusivePrice.DecomposeComponents(extension, AsSpan(line.TaxComponentRates), mode);
                var grossTax = TaxInclusivePrice.DecomposeComponents(grossBefore, AsSpan(line.TaxComponentRates), mode).Item1;
                billDiscount = Money.Zero(currency);
                if (promotionApplied)
                {
                    var promoted = promotionFigure!.Value.RoundLineTotal(mode).Value;
                    var promotedTax = taxed;
                    if (promoted != extension)
                    {
                        promotedTax = TaxInclusivePrice.DecomposeComponents(promoted, AsSpan(line.TaxComponentRates), mode).Item1;
                    }

                    promotionDiscount = promotedTax.Net - grossTax.Net;
                }

                if (invoiceShare.ScaledUnits != 0)
                {
                    // The share is taken off the net and the tax grown back on what is left.
                    var rateSum = 0m;
                    for (int i = 0; i < line.TaxComponentRates.Count; i++)
                    {
                        rateSum += line.TaxComponentRates[i].ToFraction();
                    }

                    // The share is taken off the net. Tax is then grown back at the summed rates,
                    // and the result is split again into its components. With a net of 100.00, a
                    // share of 10.00 and a rate sum of 0.20, this gives 90.00 × 1.20 = 108.00.
                    var minusInvoice = taxed.Net - invoiceShare;
                    var afterInvoice = minusInvoice.Multiply(1m + rateSum, mode);
                    extension = afterInvoice.RoundLineTotal(mode).Value;
                    var netBeforeBill = taxed.Net;
                    (taxed, components) = TaxInclusivePrice.DecomposeComponents(extension, AsSpan(line.TaxComponentRates), mode);
                    // The bill discount is the change in net, so it is zero or negative.
                    billDiscount = taxed.Net - netBeforeBill;
                }

                if (groupDivisorDecimal is { } divisor)
                {
                    var netBeforeGroup = taxed.Net;
                    // Applied after the invoice share, so the group percentage works on the figure
                    // that already has the bill discount taken off.
                    var afterGroup = extension.Multiply(divisor, mode);
                    (extension, groupHeld) = HoldAtFloor(
                        afterGroup.RoundLineTotal(mode).Value, extension, floorLine);
                    (taxed, components) = TaxInclusivePrice.DecomposeComponents(extension, AsSpan(line.TaxComponentRates), mode);
                    group = taxed.Net - netBeforeGroup;
                }

                net = grossTax.Net;
                tax = taxed.Tax;
                taxComponents = components;
                discount = taxed.Net - grossTax.Net;
            }

            gross = extension;
        }
        else
        {
            net = grossBeforeDiscounts.RoundLineTotal(mode).Value;
            var extension = discountExtension.RoundLineTotal(mode).Value - invoiceShare;
            if (promotionApplied)
            {
                promotionDiscount = promotionFigure!.Value.RoundLineTotal(mode).Value - net;
            }

            // The group's share is taken off the line extension and held at the floor.
            if (groupDivisorDecimal is { } divisor)
            {
                var afterGroup = extension.Multiply(divisor, mode).RoundLineTotal(mode).Value;
                (afterGroup, groupHeld) = HoldAtFloor(afterGroup, extension, floorLine);
                group = afterGroup - extension;
                extension = afterGroup;
            }

            discount = extension - net;
            billDiscount = -invoiceShare;
            if (line.TaxComponentRates.Count == 0)
            {
                tax = Money.Zero(currency);
                taxComponents = Array.Empty<Money>();
            }
            else
            {
                // The tax is taken on the summed rates and split over the components by their
                // scaled rates, or evenly where every rate is zero.
                decimal rateSum = default;
                long[] scaledRates = new long[line.TaxComponentRates.Count];
                bool anyComponent = false;
                for (int i = 0; i < line.TaxComponentRates.Count; i++)
                {
                    rateSum += line.TaxComponentRates[i].ToFraction();
                    scaledRates[i] = line.TaxComponentRates[i].ScaledRate;
                    anyComponent |= scaledRates[i] != 0;
                }

                var afterTax = extension.Multiply(rateSum, mode);
                tax = afterTax.RoundTaxComponent(mode).Value;
                // Allocate by the scaled rates where any rate is non-zero. Where every rate is
                // zero, the weights give no split, so the tax is split evenly instead.
                taxComponents = anyComponent ? tax.Allocate(scaledRates) : tax.Allocate(scaledRates.Length);
            }

            // Gross is built from its parts, so net + discount + tax matches the document sums
            // exactly.
            gross = net + discount + tax;
        }

        // A negative line is refused, not clamped, in the same way as the document total.
        if (net.IsNegative || gross.IsNegative)
        {
            throw new CartCalculationException(CartCalculationFault.NegativeTotal,
                FormattableString.Invariant($"Line '{line.ProductName}' came to a net of {net}, a discount of {discount} and a gross of {gross}; POS-095 forbids a negative line total."));
        }

        var calculation = new CartLineCalculation(
            line.Id,
            net,
            tax,
            taxComponents,
            gross,
            discount,
            billDiscount,
            group,
            promotionDiscount)
        {
            PromotionOutcome = promotionOutcome,
            PromotionHeldAtMinimum = promotionHeld,
            StackApplied = stacking ? applied & (present | DiscountSources.InvoiceDiscount) : DiscountSources.None,
            StackSetAside = stacking ? present & ~applied : DiscountSources.None,
            StackBillLeftOut = stacking && line.DiscountChoice.BillDeclined,
            StackHeldBy = stackHeldBy,
            OwnDiscountHeld = ownHeld,
            GroupPricing = groupPrice ? GroupPriceSource.SetForGroup
                : groupDivisorDecimal is null ? GroupPriceSource.Retail
                : groupHeld ? GroupPriceSource.HeldAtMinimum
                : GroupPriceSource.GroupPercentage,
        };
        return calculation;
    }

    /// <summary>
    /// A promotion reward weighed against the manual discount's remainder on a line that does
    /// not stack them. The manual figure has the group discount taken off and is held at the
    /// floor; the reward wins where it leaves the line at or below that figure.
    /// </summary>
    /// <returns>
    /// <c>Applies</c> — whether the reward prices the line; <c>HeldAtMinimum</c> — whether the
    /// reward was held at the minimum price; <c>Outcome</c> — the promotion's outcome;
    /// <c>Figure</c> — the reward's extension where it applies.
    /// </returns>
    private static (bool Applies, bool HeldAtMinimum, PromotionOutcome Outcome, Money? Figure)
        ContestPromotion(
            CartLineInput line,
            LinePromotion promotion,
            Money extension,
            Money manualRemainder,
            decimal? groupRemaining,
            Money? floorLine,
            RoundingMode mode)
    {
        var (promotionExtension, promotionHeld) = PromotionBenefit.RemainderOf(
            extension, line.Quantity.ToDecimal(), promotion, mode, floorLine);
        // Each extension rounds to money before the contest reads it.
        var promotionFigure = promotionExtension.RoundLineTotal(mode).Value;
        var manualFigure = manualRemainder.RoundLineTotal(mode).Value;
        if (groupRemaining is { } divisor)
        {
            (manualFigure, _) = HoldAtFloor(
                manualFigure.Multiply(divisor, mode).RoundLineTotal(mode).Value, manualFigure, floorLine);
        }

        // An equal figure goes to the promotion.
        var applies = promotionFigure <= manualFigure;
        return applies
            ? (true, promotionHeld, PromotionOutcome.Applied, promotionExtension)
            : (false, false, line.Discount.IsNone ? PromotionOutcome.BeatenByGroup : PromotionOutcome.BeatenByManual, null);
    }

    /// <summary>
    /// The discounts of a stacking line taken one after the other: the promotion reward where
    /// it is applied, then the manual discount where it is applied, the result held at the
    /// floor (or at an approved lower figure).
    /// </summary>
    /// <returns>
    /// The line's figure, the promotion's own figure where it was taken, whether the promotion
    /// was held at the minimum price, and how much the floor held back where it bit.
    /// </returns>
    private static (Money Figure, Money? PromotionFigure, bool PromotionHeld, Money? HeldBy)
        StackDiscounts(
            CartLineInput line,
            Money extension,
            DiscountSources use,
            Money? floorLine,
            RoundingMode mode)
    {
        var figure = extension;
        Money? promotionFigure = null;
        bool promotionHeld = false;
        if (use.HasFlag(DiscountSources.PromotionOffer) && line.Promotion is { } promotion)
        {
            (figure, promotionHeld) = PromotionBenefit.RemainderOf(
                extension, line.Quantity.ToDecimal(), promotion, mode, floorLine);
            promotionFigure = figure;
        }

        // The promotion is taken first, and the manual discount then comes off what it leaves.
        if (use.HasFlag(DiscountSources.LineDiscount) && !line.Discount.IsNone)
        {
            figure = line.Discount.RemainderOf(figure, mode);
        }

        var rounded = figure.RoundLineTotal(mode).Value;
        var before = extension.RoundLineTotal(mode).Value;
        var standing = line.BelowMinimumApprovedLineFigure is { } approvedFigure
            && floorLine is { } floor
            && approvedFigure < floor
            ? approvedFigure
            : floorLine;
        // Where there is no floor, zero stands in as the floor, so HoldAt still runs on every
        // stacking line.
        var (held, bit) = PriceFloor.HoldAt(rounded, before, standing ?? Money.Zero(extension.Currency));
        Money? heldBy = bit ? held - rounded : null;
        return (held, promotionFigure, promotionHeld, heldBy);
    }

    #region Private methods

    /// <summary>
    /// Copies the rates into an array to give the decomposition a span.
    /// </summary>
    private static ReadOnlySpan<TaxRate> AsSpan(IReadOnlyList<TaxRate> rates)
    {
        var array = new TaxRate[rates.Count];
        for (int i = 0; i < rates.Count; i++)
        {
            array[i] = rates[i];
        }

        return array;
    }

    #endregion /* Private methods */
}
